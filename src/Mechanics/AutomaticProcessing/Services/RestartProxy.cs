/*
 * Remoting proxy that forwards each call on T to an object obtained from ZServiceHostClient. When
 * a call fails with a RemotingException, it fetches a new object and retries once; if that fails
 * the same way, it disposes the client so a new host process is started, then retries once more.
 * Any other exception is rethrown unchanged. Callers use the object returned by Wrap as a T.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security.Permissions;

namespace ZvitShared.Mechanics.AutomaticProcessing.Services
{
    /// <summary>
    /// Universal restart proxy for remote service methods
    /// Provide restart service on failure
    /// </summary>
    public class RestartProxy<T> : RealProxy
      where T : class
    {
        /// <summary>
        /// Current remote object, replaced before each retry.
        /// </summary>
        private T _Target;
        private ZServiceHostClient _Client;

        [PermissionSet(SecurityAction.LinkDemand)]
        public RestartProxy(ZServiceHostClient cln)
          : base(typeof(T))
        {
            _Client = cln;
            _Target = _Client.GetObject<T>();
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage callMsg = msg as IMethodCallMessage;
            if (callMsg == null)
                throw new Exception("Unprocessable message type");

            object returnValue;

            try
            {
                // MethodBase.Invoke writes out and ref results back into callMsg.Args, which is
                // where the out values are read from below.
                returnValue = callMsg.MethodBase.Invoke(_Target, callMsg.Args);
            }
            catch (Exception ex)
            {
                // A RemotingException counts whether it is thrown directly or wrapped as the inner
                // exception, as reflection wraps exceptions thrown by the target.
                if (ex is RemotingException || ex.InnerException != null && ex.InnerException is RemotingException)
                //handle out of settion proxy error
                {
                    try
                    {
                        _Target = _Client.GetObject<T>();
                        returnValue = callMsg.MethodBase.Invoke(_Target, callMsg.Args);
                    }
                    catch (Exception ex2)
                    {
                        if (ex2 is RemotingException || ex2.InnerException != null && ex2.InnerException is RemotingException)
                        //handle down service host error
                        {
                            // Dispose clears the host, so GetObject reconnects and launches a new
                            // ZServiceHost process before the last attempt.
                            _Client.Dispose();
                            _Target = _Client.GetObject<T>();
                            returnValue = callMsg.MethodBase.Invoke(_Target, callMsg.Args);
                        }
                        else
                            throw;
                    }
                }
                else
                    throw;
            }

            var outArgs = new System.Collections.Generic.List<object>();
            var mi = callMsg.MethodBase.GetParameters();
            // Only parameters marked out are returned, in parameter order; plain ref parameters
            // are not included.
            for (var ipo = 0; ipo < callMsg.Args.Length; ipo++)
            {
                if (mi[ipo].IsOut)
                    outArgs.Add(callMsg.Args[ipo]);
            }

            return new ReturnMessage(returnValue, outArgs.ToArray(), outArgs.Count, callMsg.LogicalCallContext, callMsg);
        }

        /// <summary>
        /// Wrap target object by proxy
        /// </summary>
        public object Wrap()
        {
            return GetTransparentProxy();
        }
    }
}
