namespace Seldanix.GISquirrel
{
    /// <summary>
    /// One named part of a CREATE VIEW statement (Command, ViewSchema, ViewName, ColumnList,
    /// ViewAttributes, SelectStatement) and its text.
    /// </summary>
    internal class SqlViewStatementElement
    {
        internal SqlViewStatementElement(string name, string value)
        {
            Name = name;
            Value = value;
        }

        internal string Name { get; private set; }
        internal string Value { get; private set; }
    }
}
