namespace Think.RPC.Client
{
    /// <summary>
    /// Optional hook for converting an RPC response into a custom type.
    /// </summary>
    public interface IStringConverter<T>
    {
        /// <summary>
        /// Converts the raw response into a <typeparamref name="T"/>.
        /// </summary>
        T Convert(object input);
    }
}
