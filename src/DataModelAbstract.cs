/// <summary>
/// Data models store and return one object and report a total count.
/// </summary>
public abstract class DataModelAbstract
{
    public abstract void Set(object _obj);
    public abstract object Get();
    public abstract int TotalCount();
}
