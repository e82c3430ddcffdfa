using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.Threading.Tasks;
using Aras.ConversionFramework.Converter;

namespace Aras.ConversionFramework.Proxy
{
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://conversion-vendor.example/Conversion", ConfigurationName = "Aras.ConversionFramework.Proxy.IConversionService")]
    internal interface IConversionService
    {
        [OperationContract(Action = "http://conversion-vendor.example/Conversion/Convert", ReplyAction = "http://conversion-vendor.example/Conversion/ConvertResponse")]
        FileConversionResult[] Convert(string taskAML);

        [OperationContract(Action = "http://conversion-vendor.example/Conversion/Convert", ReplyAction = "http://conversion-vendor.example/Conversion/ConvertResponse")]
        Task<FileConversionResult[]> ConvertAsync(string taskAML);
    }
}
