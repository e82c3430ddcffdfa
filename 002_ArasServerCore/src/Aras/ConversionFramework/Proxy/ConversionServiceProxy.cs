namespace Aras.ConversionFramework.Proxy {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using Aras.ConversionFramework.Converter;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ConversionServiceSoap", Namespace="http://www.aras.com/Conversion")]
    public class ConversionService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private string dbName;
        
        private string userName;
        
        private string password;
        
        private System.Threading.SendOrPostCallback ConvertOperationCompleted;

        public ConversionService(string url, string dbName, string userName, string password) 
        {
            this.Url = url;
            this.dbName = dbName;
            this.userName = userName;
            this.password = password;
        }

        protected override System.Net.WebRequest GetWebRequest(Uri uri)
        {
            var webRequest = base.GetWebRequest(uri);

            webRequest.Headers.Add("DB", dbName);
            webRequest.Headers.Add("AUTHUSER", userName);
            webRequest.Headers.Add("AUTHPASSWORD", password);

            return webRequest;
        }

        public event ConvertCompletedEventHandler ConvertCompleted;

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.aras.com/Conversion/Convert", RequestNamespace="http://www.aras.com/Conversion", ResponseNamespace="http://www.aras.com/Conversion", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public Aras.ConversionFramework.Converter.FileConversionResult[] Convert(string taskAML) {
            object[] results = this.Invoke("Convert", new object[] {
                        taskAML});
            return ((Aras.ConversionFramework.Converter.FileConversionResult[])(results[0]));
        }

        public System.IAsyncResult BeginConvert(string taskAML, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("Convert", new object[] {
                        taskAML}, callback, asyncState);
        }

        public Aras.ConversionFramework.Converter.FileConversionResult[] EndConvert(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((Aras.ConversionFramework.Converter.FileConversionResult[])(results[0]));
        }

        public void ConvertAsync(string taskAML) {
            this.ConvertAsync(taskAML, null);
        }

        public void ConvertAsync(string taskAML, object userState) {
            if ((this.ConvertOperationCompleted == null)) {
                this.ConvertOperationCompleted = new System.Threading.SendOrPostCallback(this.OnConvertOperationCompleted);
            }
            this.InvokeAsync("Convert", new object[] {
                        taskAML}, this.ConvertOperationCompleted, userState);
        }

        private void OnConvertOperationCompleted(object arg) {
            if ((this.ConvertCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ConvertCompleted(this, new ConvertCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ConvertCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal ConvertCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }

        public Aras.ConversionFramework.Converter.FileConversionResult[] Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((Aras.ConversionFramework.Converter.FileConversionResult[])(this.results[0]));
            }
        }
    }
}
