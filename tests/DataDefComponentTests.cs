/*
 * Tests DataDefComponent against a small XML definition that the constructor writes to a new temp
 * file for each test. The file declares T1 for apps A and B, T2 for app A only, and a second T1
 * for app C. The tests check how lookups filter by app and table, and how the strict "Comp" forms
 * differ from the plain forms when nothing matches. They also check how sql commands are placed by
 * their order attribute, and how counts and the concatenated definition are built.
 */
using System;
using System.IO;
using DataDefComponentDll;
using Xunit;

public class DataDefComponentTests
{
    private readonly DataDefComponent mDdc = new DataDefComponent();

    public DataDefComponentTests()
    {
        string file = Path.Combine(Path.GetTempPath(), "datadef" + Guid.NewGuid().ToString("N") + ".xml");
        // The dbTable text starts with a tab and the sqlCommand elements are out of order on
        // purpose, so the tests see trimming and ordering at work.
        File.WriteAllText(file, @"<datadef>
  <dbObject name='T1' apps='A,B' dbCategory='Cat1'>
    <dbTable>	CREATE T1</dbTable>
    <dbColumns apps='A'>c1, c2</dbColumns>
    <dbIndex>IDX1</dbIndex>
    <dbIndex>IDX2</dbIndex>
    <sqlCommand apps='A' command='views'>NOT A VIEW</sqlCommand>
    <sqlCommand apps='A' order='5'>FIFTH</sqlCommand>
    <sqlCommand apps='B' order='3'>B ONLY</sqlCommand>
    <sqlCommand apps='A' order='1'>FIRST</sqlCommand>
    <sqlCommand apps='A' order='2' command='view'>VIEW</sqlCommand>
    <infoText apps='A'>INFO</infoText>
  </dbObject>
  <dbObject name='T2' apps='A' dbCategory='Cat1 Cat2'>
    <dbIndex>IDX3</dbIndex>
  </dbObject>
  <dbObject name='T1' apps='C' dbCategory='Cat3' />
</datadef>");
        mDdc.setDataDefFile(file);
    }

    [Fact]
    public void TableDef_PlaceholderOrThrowWhenMissing()
    {
        Assert.Equal("CREATE T1", mDdc.getTableDef("A", "T1"));
        // T2 has no dbTable, so the plain form returns the placeholder with CRLF while the Comp
        // form throws ApplicationException.
        Assert.Equal("No table definition.\r\n", mDdc.getTableDef("A", "T2"));
        Assert.Equal("CREATE T1", mDdc.getTableDefComp("A", "T1"));
        Assert.Throws<ApplicationException>(() => mDdc.getTableDefComp("A", "T2"));
    }

    /// <summary>
    /// Slots are one-based: FIRST takes 1, VIEW 2, B ONLY 3 and FIFTH 5, which leaves slot 4 for
    /// NOT A VIEW.
    /// </summary>
    [Fact]
    public void SqlCommands_SlotByOneBasedOrder_ViewsOnlyCommandView()
    {
        // The unordered command takes the first slot that no order attribute claims.
        Assert.Equal(new[] { "FIRST", "VIEW", "B ONLY", "NOT A VIEW", "FIFTH" }, mDdc.getSqlCommands("A", "T1"));
        // When commands exist, the Comp form gives the same list as the plain one.
        Assert.Equal(mDdc.getSqlCommands("A", "T1"), mDdc.getSqlCommandsComp("A", "T1"));
        // Only the command attribute "view" counts as a view; "views" does not.
        Assert.Equal(new[] { "VIEW" }, mDdc.getViewDefs("A", "T1"));
    }

    [Fact]
    public void StrictForms_ThrowWhenNothingMatches_ExceptIndexDefs()
    {
        IDataDefComponent ddc = mDdc;
        // Categories are space-separated, so T2's "Cat1 Cat2" matches Cat1 along with T1.
        Assert.Equal(new[] { "T1", "T2" }, ddc.getTableNamesComp("A", "Cat1"));
        // Assert.Throws needs the exact type, so the strict forms throw a plain Exception here.
        Assert.Throws<Exception>(() => ddc.getTableNamesComp("A", "Nothing"));
        Assert.Equal(new[] { "INFO" }, ddc.getInfoTextComp("A", "T1"));
        Assert.Throws<Exception>(() => ddc.getInfoTextComp("A", "T2"));
        Assert.Equal(new[] { "IDX1", "IDX2" }, ddc.getIndexDefsComp("A", "T1"));
        // Unlike the other Comp forms, an unknown table yields an empty result here.
        Assert.Empty(ddc.getIndexDefsComp("A", "Missing"));
        Assert.Empty(mDdc.getTableNames("A", "Nothing"));
    }

    [Fact]
    public void Counts_FollowAppAndTable()
    {
        // The count is of dbObject entries that list the app: T1 and T2 for A, and only the second
        // T1 for C.
        Assert.Equal(2, mDdc.countTableDefs("A"));
        Assert.Equal(1, mDdc.countTableDefs("C"));
        Assert.Equal(2, mDdc.countIndexDefs("A", "T1"));
        Assert.Equal(0, mDdc.countIndexDefs("C", "T2"));
    }

    [Fact]
    public void AllDefs_TableCommandsIndexesInfoColumns()
    {
        // The orders count the commands of every app; those of app B are left out.
        Assert.Equal("CREATE T1FIRSTVIEWNOT A VIEWFIFTHIDX1IDX2INFOc1, c2", mDdc.getAllDefs("A", "T1"));
        // T2 contributes the placeholder in place of a table definition, followed by its one
        // index.
        Assert.Equal("No table definition.\r\nIDX3", mDdc.getAllDefs("A", "T2"));
        Assert.Equal("c1, c2", mDdc.getColumns("A", "T1"));
        // dbColumns is limited to app A, so app B gets an empty string.
        Assert.Equal(string.Empty, mDdc.getColumns("B", "T1"));
    }

    [Fact]
    public void NamesArray_DistinctInFirstSeenOrder()
    {
        // T1 is declared twice but appears once, in document order.
        Assert.Equal(new object[] { "T1", "T2" }, mDdc.getNamesArray().ToArray());
    }
}
