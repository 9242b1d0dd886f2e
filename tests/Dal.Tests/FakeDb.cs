using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Dal;

namespace Dal.Tests
{
    /// <summary>Records the calls made on an IDbAccess and answers them from a function.</summary>
    public class FakeDb : RealProxy
    {
        public readonly List<(string Metodo, object[] Args)> Llamadas = new List<(string, object[])>();
        private readonly Func<string, object[], object> respuesta;

        public FakeDb(Func<string, object[], object> respuesta) : base(typeof(IDbAccess))
        {
            this.respuesta = respuesta;
        }

        public IDbAccess Db => (IDbAccess)GetTransparentProxy();

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            Llamadas.Add((call.MethodName, call.Args));
            return new ReturnMessage(respuesta(call.MethodName, call.Args), null, 0, call.LogicalCallContext, call);
        }
    }
}
