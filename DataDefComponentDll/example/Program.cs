/*
 * Prints, for every table the data definition component lists under an application id and
 * category, the table definition, its index definitions, its SQL commands and its info text.
 */
using System;
using DataDefComponentDll;

namespace DataDefExample {
// ---------------------------------------------------------------------------
// Prints the definitions of one category of a data definition file.
// Usage: DataDefExample <DataDef.xml> [appId] [dbCategory]

public class Program {
	public static void Main(string[] args) {
		string appId = args.Length > 1 ? args[1] : "MDI";
		string category = args.Length > 2 ? args[2] : "Catalog";
		IDataDefComponent ddc = new DataDefComponent();
		ddc.setDataDefFile(args[0]);

		foreach( string table in ddc.getTableNamesComp(appId, category) ) {
			Console.WriteLine("== {0}", table);
			Console.WriteLine(ddc.getTableDefComp(appId, table));
			foreach( string index in ddc.getIndexDefsComp(appId, table) ) {
				Console.WriteLine("index:   {0}", index);
			}
			foreach( string command in ddc.getSqlCommandsComp(appId, table) ) {
				Console.WriteLine("command: {0}", command);
			}
			// Only the info text is guarded: if it fails, the exception message is printed in its
			// place and the loop goes on to the next table, while a failure in any earlier call
			// ends the program.
			try {
				foreach( string info in ddc.getInfoTextComp(appId, table) ) {
					Console.WriteLine("info:    {0}", info);
				}
			} catch( Exception ex ) {
				Console.WriteLine("info:    {0}", ex.Message);
			}
		}
	}	// Main
}	// Program

} // namespace DataDefExample
