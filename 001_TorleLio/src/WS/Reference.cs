namespace TorleLio.WS {
    using System;
    
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="RegistraError", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    public class RegistraErrorRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://tempuri.org/", Order=0)]
        public object Clase;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://tempuri.org/", Order=1)]
        public string Message;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://tempuri.org/", Order=2)]
        public string StackTrace;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://tempuri.org/", Order=3)]
        public string BBDD;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://tempuri.org/", Order=4)]
        public string Maquina;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://tempuri.org/", Order=5)]
        public string Version;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://tempuri.org/", Order=6)]
        public bool Sincronizado;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://tempuri.org/", Order=7)]
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] ImageData;
        
        public RegistraErrorRequest() {
        }
        
        public RegistraErrorRequest(object Clase, string Message, string StackTrace, string BBDD, string Maquina, string Version, bool Sincronizado, byte[] ImageData) {
            this.Clase = Clase;
            this.Message = Message;
            this.StackTrace = StackTrace;
            this.BBDD = BBDD;
            this.Maquina = Maquina;
            this.Version = Version;
            this.Sincronizado = Sincronizado;
            this.ImageData = ImageData;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="RegistraErrorResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    public class RegistraErrorResponse {
        
        public RegistraErrorResponse() {
        }
    }

    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ReparaSincronizado", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    public class ReparaSincronizadoRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://tempuri.org/", Order=0)]
        public object Clase;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://tempuri.org/", Order=1)]
        public System.Guid ATaId;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://tempuri.org/", Order=2)]
        public string Message;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://tempuri.org/", Order=3)]
        public string StackTrace;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://tempuri.org/", Order=4)]
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] bDatosReparar;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://tempuri.org/", Order=5)]
        public string BBDD;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://tempuri.org/", Order=6)]
        public string Maquina;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://tempuri.org/", Order=7)]
        public string Version;
        
        public ReparaSincronizadoRequest() {
        }
        
        public ReparaSincronizadoRequest(object Clase, System.Guid ATaId, string Message, string StackTrace, byte[] bDatosReparar, string BBDD, string Maquina, string Version) {
            this.Clase = Clase;
            this.ATaId = ATaId;
            this.Message = Message;
            this.StackTrace = StackTrace;
            this.bDatosReparar = bDatosReparar;
            this.BBDD = BBDD;
            this.Maquina = Maquina;
            this.Version = Version;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ReparaSincronizadoResponse", WrapperNamespace="https://tempuri.org/", IsWrapped=true)]
    public class ReparaSincronizadoResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="https://tempuri.org/", Order=0)]
        public string ReparaSincronizadoResult;
        
        public ReparaSincronizadoResponse() {
        }
        
        public ReparaSincronizadoResponse(string ReparaSincronizadoResult) {
            this.ReparaSincronizadoResult = ReparaSincronizadoResult;
        }
    }
}
