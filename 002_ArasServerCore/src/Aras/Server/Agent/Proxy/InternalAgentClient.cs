using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Xml.Serialization;
using Aras.Server.Agent.Proxy;

namespace Aras.Server.Agent.Proxy
{
    [System.Runtime.Serialization.DataContractAttribute(Name="MessageBase", Namespace="http://schemas.datacontract.org/2004/07/Aras.ConversionFramework.Messages")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(OnCreateConversionTaskMessage))]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public class MessageBase : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Runtime.Serialization.DataContractAttribute(Name="OnCreateConversionTaskMessage", Namespace="http://schemas.datacontract.org/2004/07/Aras.ConversionFramework.Messages")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public class OnCreateConversionTaskMessage : MessageBase {
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ConversionRuleNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ConversionTaskIdField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ConversionRuleName {
            get {
                return this.ConversionRuleNameField;
            }
            set {
                if ((object.ReferenceEquals(this.ConversionRuleNameField, value) != true)) {
                    this.ConversionRuleNameField = value;
                    this.RaisePropertyChanged("ConversionRuleName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ConversionTaskId {
            get {
                return this.ConversionTaskIdField;
            }
            set {
                if ((object.ReferenceEquals(this.ConversionTaskIdField, value) != true)) {
                    this.ConversionTaskIdField = value;
                    this.RaisePropertyChanged("ConversionTaskId");
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class InternalAgentClient : System.ServiceModel.ClientBase<Aras.Server.Agent.Proxy.IInternalAgent>, Aras.Server.Agent.Proxy.IInternalAgent {
        
        public InternalAgentClient() {
        }
        
        public InternalAgentClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string CheckVersion(string serverVersion) {
            return base.Channel.CheckVersion(serverVersion);
        }
        
        public System.Threading.Tasks.Task<string> CheckVersionAsync(string serverVersion) {
            return base.Channel.CheckVersionAsync(serverVersion);
        }
        
        public string Status(Aras.Server.Agent.Proxy.Task task) {
            return base.Channel.Status(task);
        }
        
        public System.Threading.Tasks.Task<string> StatusAsync(Aras.Server.Agent.Proxy.Task task) {
            return base.Channel.StatusAsync(task);
        }
        
        public bool Start(Aras.Server.Agent.Proxy.Task task, byte[] arg) {
            return base.Channel.Start(task, arg);
        }
        
        public System.Threading.Tasks.Task<bool> StartAsync(Aras.Server.Agent.Proxy.Task task, byte[] arg) {
            return base.Channel.StartAsync(task, arg);
        }
        
        public bool Restart(Aras.Server.Agent.Proxy.Task task) {
            return base.Channel.Restart(task);
        }
        
        public System.Threading.Tasks.Task<bool> RestartAsync(Aras.Server.Agent.Proxy.Task task) {
            return base.Channel.RestartAsync(task);
        }
        
        public bool Pause(Aras.Server.Agent.Proxy.Task task) {
            return base.Channel.Pause(task);
        }
        
        public System.Threading.Tasks.Task<bool> PauseAsync(Aras.Server.Agent.Proxy.Task task) {
            return base.Channel.PauseAsync(task);
        }
        
        public bool Quit() {
            return base.Channel.Quit();
        }
        
        public System.Threading.Tasks.Task<bool> QuitAsync() {
            return base.Channel.QuitAsync();
        }
        
        public bool Notification(Aras.Server.Agent.Proxy.MessageBase message) {
            return base.Channel.Notification(message);
        }
        
        public System.Threading.Tasks.Task<bool> NotificationAsync(Aras.Server.Agent.Proxy.MessageBase message) {
            return base.Channel.NotificationAsync(message);
        }
    }
}
