namespace BMServiceReference
{
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="BMServiceError", Namespace="http://schemas.datacontract.org/2004/07/BiomarkGUI.BMRestApi")]
    public enum BMServiceError : int
    {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NoError = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RunInfoError = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotImplemented = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Other = 3,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="BMServiceReference.IBMService")]
    public interface IBMService
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBMService/GetRunInProgress", ReplyAction="http://tempuri.org/IBMService/GetRunInProgressResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(BMServiceReference.BMServiceFaultData), Action="http://tempuri.org/IBMService/GetRunInProgressBMServiceFaultDataFault", Name="BMServiceFaultData", Namespace="http://schemas.datacontract.org/2004/07/BiomarkGUI.BMRestApi")]
        BMServiceReference.RunInfo GetRunInProgress();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBMService/GetRunInProgress", ReplyAction="http://tempuri.org/IBMService/GetRunInProgressResponse")]
        System.Threading.Tasks.Task<BMServiceReference.RunInfo> GetRunInProgressAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBMService/GetInstrumentStatus", ReplyAction="http://tempuri.org/IBMService/GetInstrumentStatusResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(BMServiceReference.BMServiceFaultData), Action="http://tempuri.org/IBMService/GetInstrumentStatusBMServiceFaultDataFault", Name="BMServiceFaultData", Namespace="http://schemas.datacontract.org/2004/07/BiomarkGUI.BMRestApi")]
        BMServiceReference.InstrumentStatus GetInstrumentStatus();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBMService/GetInstrumentStatus", ReplyAction="http://tempuri.org/IBMService/GetInstrumentStatusResponse")]
        System.Threading.Tasks.Task<BMServiceReference.InstrumentStatus> GetInstrumentStatusAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBMService/GetInstrumentLogCount", ReplyAction="http://tempuri.org/IBMService/GetInstrumentLogCountResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(BMServiceReference.BMServiceFaultData), Action="http://tempuri.org/IBMService/GetInstrumentLogCountBMServiceFaultDataFault", Name="BMServiceFaultData", Namespace="http://schemas.datacontract.org/2004/07/BiomarkGUI.BMRestApi")]
        BMServiceReference.RunLogCount GetInstrumentLogCount();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBMService/GetInstrumentLogCount", ReplyAction="http://tempuri.org/IBMService/GetInstrumentLogCountResponse")]
        System.Threading.Tasks.Task<BMServiceReference.RunLogCount> GetInstrumentLogCountAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBMService/GetAllInstrumentLogs", ReplyAction="http://tempuri.org/IBMService/GetAllInstrumentLogsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(BMServiceReference.BMServiceFaultData), Action="http://tempuri.org/IBMService/GetAllInstrumentLogsBMServiceFaultDataFault", Name="BMServiceFaultData", Namespace="http://schemas.datacontract.org/2004/07/BiomarkGUI.BMRestApi")]
        BMServiceReference.RunInfo[] GetAllInstrumentLogs();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBMService/GetAllInstrumentLogs", ReplyAction="http://tempuri.org/IBMService/GetAllInstrumentLogsResponse")]
        System.Threading.Tasks.Task<BMServiceReference.RunInfo[]> GetAllInstrumentLogsAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBMService/GetRunDatafile", ReplyAction="http://tempuri.org/IBMService/GetRunDatafileResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(BMServiceReference.BMServiceFaultData), Action="http://tempuri.org/IBMService/GetRunDatafileBMServiceFaultDataFault", Name="BMServiceFaultData", Namespace="http://schemas.datacontract.org/2004/07/BiomarkGUI.BMRestApi")]
        byte[] GetRunDatafile(string barcode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBMService/GetRunDatafile", ReplyAction="http://tempuri.org/IBMService/GetRunDatafileResponse")]
        System.Threading.Tasks.Task<byte[]> GetRunDatafileAsync(string barcode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBMService/GetScreenshotJPG", ReplyAction="http://tempuri.org/IBMService/GetScreenshotJPGResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(BMServiceReference.BMServiceFaultData), Action="http://tempuri.org/IBMService/GetScreenshotJPGBMServiceFaultDataFault", Name="BMServiceFaultData", Namespace="http://schemas.datacontract.org/2004/07/BiomarkGUI.BMRestApi")]
        byte[] GetScreenshotJPG();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IBMService/GetScreenshotJPG", ReplyAction="http://tempuri.org/IBMService/GetScreenshotJPGResponse")]
        System.Threading.Tasks.Task<byte[]> GetScreenshotJPGAsync();
    }
}
