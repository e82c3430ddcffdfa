namespace Aras.ConversionFramework.Proxy {
    using System.Xml.Serialization;
    using System.ServiceModel;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
    public delegate void ConvertCompletedEventHandler(object sender, ConvertCompletedEventArgs e);
}
