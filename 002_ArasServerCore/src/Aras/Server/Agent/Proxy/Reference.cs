namespace Aras.Server.Agent.Proxy
{
    using System.Runtime.Serialization;
    using System;
    using System.Threading.Tasks;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="Aras.Server.Agent.Proxy.IInternalAgent")]
    public interface IInternalAgent
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInternalAgent/CheckVersion", ReplyAction="http://tempuri.org/IInternalAgent/CheckVersionResponse")]
        string CheckVersion(string serverVersion);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInternalAgent/CheckVersion", ReplyAction="http://tempuri.org/IInternalAgent/CheckVersionResponse")]
        System.Threading.Tasks.Task<string> CheckVersionAsync(string serverVersion);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInternalAgent/Status", ReplyAction="http://tempuri.org/IInternalAgent/StatusResponse")]
        string Status(Task task);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInternalAgent/Status", ReplyAction="http://tempuri.org/IInternalAgent/StatusResponse")]
        System.Threading.Tasks.Task<string> StatusAsync(Task task);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInternalAgent/Start", ReplyAction="http://tempuri.org/IInternalAgent/StartResponse")]
        bool Start(Task task, byte[] arg);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInternalAgent/Start", ReplyAction="http://tempuri.org/IInternalAgent/StartResponse")]
        System.Threading.Tasks.Task<bool> StartAsync(Task task, byte[] arg);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInternalAgent/Restart", ReplyAction="http://tempuri.org/IInternalAgent/RestartResponse")]
        bool Restart(Task task);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInternalAgent/Restart", ReplyAction="http://tempuri.org/IInternalAgent/RestartResponse")]
        System.Threading.Tasks.Task<bool> RestartAsync(Task task);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInternalAgent/Pause", ReplyAction="http://tempuri.org/IInternalAgent/PauseResponse")]
        bool Pause(Task task);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInternalAgent/Pause", ReplyAction="http://tempuri.org/IInternalAgent/PauseResponse")]
        System.Threading.Tasks.Task<bool> PauseAsync(Task task);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInternalAgent/Quit", ReplyAction="http://tempuri.org/IInternalAgent/QuitResponse")]
        bool Quit();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInternalAgent/Quit", ReplyAction="http://tempuri.org/IInternalAgent/QuitResponse")]
        System.Threading.Tasks.Task<bool> QuitAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInternalAgent/Notification", ReplyAction="http://tempuri.org/IInternalAgent/NotificationResponse")]
        bool Notification(MessageBase message);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInternalAgent/Notification", ReplyAction="http://tempuri.org/IInternalAgent/NotificationResponse")]
        System.Threading.Tasks.Task<bool> NotificationAsync(MessageBase message);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Task", Namespace="http://schemas.datacontract.org/2004/07/Aras.Server.Agent")]
    public enum Task : int
    {
        
        [System.Runtime.Serialization.EnumMember()]
        Conversion = 0,
        
        [System.Runtime.Serialization.EnumMember()]
        Replication = 1,
    }
}
