/// <summary>
/// Four named values, 0 to 3: Method, Property, Field and Others.
/// </summary>
public enum ControlType
{
    Method = 0,
    Property = 1,
    Field = 2,
    Others = 3,
}
