using System;
using System.Reflection;

namespace Syromex.UpgradeWrap.Helpers
{
    internal static class DelegateHelper
    {
        public static void Call(ref EventHandler This, object sender, EventArgs e)
        {
            if (This != null)
            {
                Delegate[] ds = This.GetInvocationList();
                foreach (EventHandler handler in ds)
                {
                    try
                    {
                        handler(sender, e);
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        This = (EventHandler)Delegate.Remove(This, handler);
                    }
                    catch (InvalidCastException)
                    {
                        This = (EventHandler)Delegate.Remove(This, handler);
                    }
                    catch (TargetInvocationException)
                    {
                        This = (EventHandler)Delegate.Remove(This, handler);
                    }
                }
            }
        }
    }
}
