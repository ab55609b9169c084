namespace BMServiceReference
{
    using System.Runtime.Serialization;
    using System;

    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RunInfo", Namespace="http://schemas.datacontract.org/2004/07/Pelmemex.Core.InstrumentCore.Model")]
    public class RunInfo
    {
        private string AssayTypeField;
        
        private System.DateTime CreationDateField;
        
        private System.Nullable<bool> DataQualityField;
        
        private string IFCBarcodeField;
        
        private System.Nullable<bool> QualityControlsField;
        
        private string RunNameField;
        
        private string RunNoteField;
        
        private string RunOutputFolderField;
        
        private string[] TagsField;
        
        private string UserField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AssayType {
            get {
                return this.AssayTypeField;
            }
            set {
                this.AssayTypeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime CreationDate {
            get {
                return this.CreationDateField;
            }
            set {
                this.CreationDateField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<bool> DataQuality {
            get {
                return this.DataQualityField;
            }
            set {
                this.DataQualityField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string IFCBarcode {
            get {
                return this.IFCBarcodeField;
            }
            set {
                this.IFCBarcodeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<bool> QualityControls {
            get {
                return this.QualityControlsField;
            }
            set {
                this.QualityControlsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RunName {
            get {
                return this.RunNameField;
            }
            set {
                this.RunNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RunNote {
            get {
                return this.RunNoteField;
            }
            set {
                this.RunNoteField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RunOutputFolder {
            get {
                return this.RunOutputFolderField;
            }
            set {
                this.RunOutputFolderField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] Tags {
            get {
                return this.TagsField;
            }
            set {
                this.TagsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string User {
            get {
                return this.UserField;
            }
            set {
                this.UserField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="BMServiceFaultData", Namespace="http://schemas.datacontract.org/2004/07/BiomarkGUI.BMRestApi")]
    public class BMServiceFaultData
    {
        private BMServiceError ErrorCodeField;
        
        private string ErrorDetailsField;
        
        private string ErrorMessageField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public BMServiceError ErrorCode {
            get {
                return this.ErrorCodeField;
            }
            set {
                this.ErrorCodeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ErrorDetails {
            get {
                return this.ErrorDetailsField;
            }
            set {
                this.ErrorDetailsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ErrorMessage {
            get {
                return this.ErrorMessageField;
            }
            set {
                this.ErrorMessageField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="InstrumentStatus", Namespace="http://schemas.datacontract.org/2004/07/BiomarkGUI.BMRestApi.Data")]
    public class InstrumentStatus
    {
        private RunStatus CurrentRunStatusField;
        
        private string StateField;
        
        private string UsernameField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public RunStatus CurrentRunStatus {
            get {
                return this.CurrentRunStatusField;
            }
            set {
                this.CurrentRunStatusField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string State {
            get {
                return this.StateField;
            }
            set {
                this.StateField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Username {
            get {
                return this.UsernameField;
            }
            set {
                this.UsernameField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RunStatus", Namespace="http://schemas.datacontract.org/2004/07/Pelmemex.Core.InstrumentCore.Model")]
    public class RunStatus
    {
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RunLogCount", Namespace="http://schemas.datacontract.org/2004/07/BiomarkGUI.BMRestApi.Data")]
    public class RunLogCount
    {
        private int CountField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Count {
            get {
                return this.CountField;
            }
            set {
                this.CountField = value;
            }
        }
    }

    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class BMServiceClient : System.ServiceModel.ClientBase<IBMService>, IBMService
    {
        
        public BMServiceClient() : 
                base(BMServiceClient.GetDefaultBinding(), BMServiceClient.GetDefaultEndpointAddress())
        {
            this.Endpoint.Name = EndpointConfiguration.BasicHttpBinding_IBMService.ToString();
        }
        
        public BMServiceClient(EndpointConfiguration endpointConfiguration) : 
                base(BMServiceClient.GetBindingForEndpoint(endpointConfiguration), BMServiceClient.GetEndpointAddress(endpointConfiguration))
        {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public BMServiceClient(EndpointConfiguration endpointConfiguration, string remoteAddress) : 
                base(BMServiceClient.GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress))
        {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public BMServiceClient(EndpointConfiguration endpointConfiguration, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(BMServiceClient.GetBindingForEndpoint(endpointConfiguration), remoteAddress)
        {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public BMServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        public RunInfo GetRunInProgress()
        {
            return base.Channel.GetRunInProgress();
        }
        
        public System.Threading.Tasks.Task<RunInfo> GetRunInProgressAsync()
        {
            return base.Channel.GetRunInProgressAsync();
        }
        
        public InstrumentStatus GetInstrumentStatus()
        {
            return base.Channel.GetInstrumentStatus();
        }
        
        public System.Threading.Tasks.Task<InstrumentStatus> GetInstrumentStatusAsync()
        {
            return base.Channel.GetInstrumentStatusAsync();
        }
        
        public RunLogCount GetInstrumentLogCount()
        {
            return base.Channel.GetInstrumentLogCount();
        }
        
        public System.Threading.Tasks.Task<RunLogCount> GetInstrumentLogCountAsync()
        {
            return base.Channel.GetInstrumentLogCountAsync();
        }
        
        public RunInfo[] GetAllInstrumentLogs()
        {
            return base.Channel.GetAllInstrumentLogs();
        }
        
        public System.Threading.Tasks.Task<RunInfo[]> GetAllInstrumentLogsAsync()
        {
            return base.Channel.GetAllInstrumentLogsAsync();
        }
        
        public byte[] GetRunDatafile(string barcode)
        {
            return base.Channel.GetRunDatafile(barcode);
        }
        
        public System.Threading.Tasks.Task<byte[]> GetRunDatafileAsync(string barcode)
        {
            return base.Channel.GetRunDatafileAsync(barcode);
        }
        
        public byte[] GetScreenshotJPG()
        {
            return base.Channel.GetScreenshotJPG();
        }
        
        public System.Threading.Tasks.Task<byte[]> GetScreenshotJPGAsync()
        {
            return base.Channel.GetScreenshotJPGAsync();
        }
        
        public virtual System.Threading.Tasks.Task OpenAsync()
        {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
        }
        
        public virtual System.Threading.Tasks.Task CloseAsync()
        {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginClose(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndClose));
        }
        
        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(EndpointConfiguration endpointConfiguration)
        {
            if ((endpointConfiguration == EndpointConfiguration.BasicHttpBinding_IBMService))
            {
                System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding();
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = 2147483647;
                result.AllowCookies = true;
                result.SendTimeout = System.TimeSpan.Parse("00:10:00");
                result.ReceiveTimeout = System.TimeSpan.Parse("00:10:00");
                result.MaxBufferPoolSize = 2147483647L;
                result.TransferMode = System.ServiceModel.TransferMode.Buffered;
                return result;
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.EndpointAddress GetEndpointAddress(EndpointConfiguration endpointConfiguration)
        {
            if ((endpointConfiguration == EndpointConfiguration.BasicHttpBinding_IBMService))
            {
                return new System.ServiceModel.EndpointAddress("http://localhost:8085/BMService");
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.Channels.Binding GetDefaultBinding()
        {
            return BMServiceClient.GetBindingForEndpoint(EndpointConfiguration.BasicHttpBinding_IBMService);
        }
        
        private static System.ServiceModel.EndpointAddress GetDefaultEndpointAddress()
        {
            return BMServiceClient.GetEndpointAddress(EndpointConfiguration.BasicHttpBinding_IBMService);
        }
        
        public enum EndpointConfiguration
        {
            
            BasicHttpBinding_IBMService,
        }
    }
}
