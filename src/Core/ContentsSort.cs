namespace IxraRio.Core
{
    /// <summary>Order of the entries in a container's hover list.</summary>
    public enum ContentsSort
    {
        Amount,
        Name,
        Weight,
        Value
    }
}
