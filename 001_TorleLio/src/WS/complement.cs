namespace TorleLio.WS
{
    using System.ServiceModel;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Xml.Serialization;

    [MessageContract(WrapperName="getPedirSql", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class getPedirSqlRequest
    {
        
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=0)]
        public int PSLCode;
        
        public getPedirSqlRequest()
        {
        }
        
        public getPedirSqlRequest(int PSLCode)
        {
            this.PSLCode = PSLCode;
        }
    }
    
    [MessageContract(WrapperName="getPedirSqlResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class getPedirSqlResponse
    {
        
        [XmlElement(DataType="base64Binary")]
        [MessageBodyMember(Namespace="https://tempuri.org/", Order=0)]
        public byte[] getPedirSqlResult;
        
        public getPedirSqlResponse()
        {
        }
        
        public getPedirSqlResponse(byte[] getPedirSqlResult)
        {
            this.getPedirSqlResult = getPedirSqlResult;
        }
    }
}
