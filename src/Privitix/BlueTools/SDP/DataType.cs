namespace Privitix.BlueTools.SDP
{
    /// <summary>
    /// The type of an SDP <see cref="DataElement"/>.
    /// </summary>
    public enum DataType
    {
        Null,
        UnsignedInteger,
        SignedInteger,
        UniversallyUniqueIdentifier,
        String,
        Boolean,
        DataElementSequence,
        DataElementAlternative,
        UniversalResourceLocator,
    }
}
