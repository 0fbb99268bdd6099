/*
 * Declares the part of DataDefComponent reachable through the interface: setDataDefFile, which
 * must run first, and the Comp lookups, of which the table-definition, table-name and info-text
 * ones throw when nothing matches.
 */
namespace DataDefComponentDll {
// ---------------------------------------------------------------------------
// IDataDefComponent

public interface IDataDefComponent {
	void setDataDefFile(string xmlDefFile);
	string getTableDefComp(string appId, string tableName);
	string[] getIndexDefsComp(string appID, string tableName);
	string[] getSqlCommandsComp(string appID, string tableName);
	string[] getInfoTextComp(string appID, string tableName);
	string[] getTableNamesComp(string appID, string dbCategory);
}	// IDataDefComponent

} // namespace DataDefComponentDll
