// Part of the stand-in for Visual Studio. The automation interfaces that the add-in calls have
// hundreds of members each; a transparent proxy of this class answers any of them by calling the
// member of the same name on a plain object, so that object holds only the members that are called.
using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace StandIn
{
    public class Automation : RealProxy, IRemotingTypeInfo
    {
        private readonly object _target;

        private Automation(Type type, object target) : base(type)
        {
            _target = target;
        }

        /// <summary>Returns an object of the interface T whose calls go to target.</summary>
        public static T Wrap<T>(object target)
        {
            return (T)new Automation(typeof(T), target).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage message)
        {
            IMethodCallMessage call = (IMethodCallMessage)message;
            MethodInfo method = _target.GetType().GetMethod(call.MethodName);
            if (method == null)
                return new ReturnMessage(new NotImplementedException(call.MethodName + " is not part of the host stand-in"), call);
            object[] args = call.Args;
            try
            {
                object result = method.Invoke(_target, args);
                return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException e)
            {
                return new ReturnMessage(e.InnerException, call);
            }
        }

        public string TypeName { get; set; }

        /// <summary>One object answers every interface that the host hands it out as.</summary>
        public bool CanCastTo(Type fromType, object o)
        {
            return true;
        }
    }
}
