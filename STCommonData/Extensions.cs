namespace STCommonData.Extensions
{
    using System.IO;
    using System.Runtime.Serialization;

    /// <summary>
    /// Saves and loads objects as DataContract XML files, so their DataMember attributes decide
    /// what reaches the file.
    /// </summary>
    public static class GenericExtension
    {
        public static void SerializeToFile<T>(this T source, string path)
        {
            using (var stream = File.Create(path))
            {
                new DataContractSerializer(typeof(T)).WriteObject(stream, source);
            }
        }

        /// <summary>
        /// Returns a new object read from the file; the source only gives the type.
        /// </summary>
        public static T DeserializeFromFile<T>(this T source, string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}
