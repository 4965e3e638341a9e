/*
 * Stand-in for Visual Studio: makes an automation interface over a plain object. A member runs the
 * object's public method of the same name and parameter types, on the UI thread as Visual Studio
 * marshals calls from other threads; any other member throws NotImplementedException.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

namespace VSHost
{
    public class Automation : DispatchProxy
    {
        /// <summary>A control made on the UI thread, to run calls there.</summary>
        public static Control Ui;

        private object target;

        public static T Make<T>(object target)
        {
            object proxy = Create<T, Automation>();
            ((Automation)proxy).target = target;
            return (T)proxy;
        }

        public static object OnUi(Func<object> call)
        {
            if (!Ui.InvokeRequired)
                return call();
            object result = null;
            ExceptionDispatchInfo error = null;
            Ui.Invoke(new MethodInvoker(() =>
            {
                try { result = call(); }
                catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            }));
            if (error != null)
                error.Throw();
            return result;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            MethodInfo own = target.GetType().GetMethod(method.Name, method.GetParameters().Select(p => p.ParameterType).ToArray());
            if (own == null)
                throw new NotImplementedException(method.DeclaringType.Name + "." + method.Name);
            return OnUi(() =>
            {
                try { return own.Invoke(target, args); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            });
        }
    }
}
