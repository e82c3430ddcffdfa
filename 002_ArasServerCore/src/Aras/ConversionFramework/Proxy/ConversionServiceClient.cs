using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading.Tasks;
using Aras.ConversionFramework;

namespace Aras.ConversionFramework.Proxy
{
    [DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    internal class ConversionServiceClient : ClientBase<IConversionService>, IConversionService
    {
        public ConversionServiceClient() : base()
        {
        }

        public ConversionServiceClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public Converter.FileConversionResult[] Convert(string taskAML)
        {
            return Channel.Convert(taskAML);
        }

        public Task<Converter.FileConversionResult[]> ConvertAsync(string taskAML)
        {
            return Channel.ConvertAsync(taskAML);
        }
    }
}
