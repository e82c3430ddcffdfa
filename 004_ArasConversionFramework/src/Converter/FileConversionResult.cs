namespace Aras.ConversionFramework.Converter
{
    using System.Runtime.Serialization;

    /// <summary>
    ///     The outcome of converting into one file: the id of the File item that holds the result and
    ///     the status of the conversion. A conversion server returns an array of them.
    /// </summary>
    [DataContract(Name = "FileConversionResult", Namespace = "http://schemas.datacontract.org/2004/07/Aras.ConversionFramework.Converter")]
    public class FileConversionResult
    {
        public FileConversionResult(string fileId, string status)
        {
            FileId = fileId;
            Status = status;
        }

        /// <summary>
        ///     The id of the File item that holds the converted content.
        /// </summary>
        [DataMember]
        public string FileId { get; set; }

        [DataMember]
        public string Status { get; set; }
    }
}
