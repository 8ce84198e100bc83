namespace Syromex.UpgradeWrap.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    internal static class InProcComObjectHelper
    {
        public static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

        public static readonly Guid IID_IManagedObject = new Guid("C3FCC19E-A970-11d2-8B5A-00A0C9B7C9C4");

        public static readonly Guid IID_IProvideClassInfo = new Guid("B196B283-BAB4-101A-B69C-00AA00341D07");

        public static readonly Guid IID_IMarshal = new Guid("00000003-0000-0000-C000-000000000046");

        public static readonly Guid IID_IRpcOptions = new Guid("00000144-0000-0000-C000-000000000046");
        public const int E_NOINTERFACE = unchecked((int)0x80004002);
        public const int E_CANCELLED = unchecked((int)0x800704C7);
        public const int S_OK = 0;

        private static readonly object syncObject = new object();

        private static Dictionary<IntPtr, Vtbl> vtbls = new Dictionary<IntPtr, Vtbl>();

        private class Vtbl
        {
            public IntPtr pvtbl;

            public IUnknownVtbl saveVtbl;

            public IUnknownVtbl newVtbl;

            public Vtbl(IntPtr pvtbl)
            {
                this.pvtbl = pvtbl;
                this.saveVtbl =
                    (IUnknownVtbl)Marshal.PtrToStructure(pvtbl, typeof(IUnknownVtbl));

                this.newVtbl = new IUnknownVtbl();
                this.newVtbl.AddRef = this.saveVtbl.AddRef;
                this.newVtbl.Release = this.saveVtbl.Release;
                this.newVtbl.QueryInterface = this.CustomQueryInterface;

                Marshal.StructureToPtr(this.newVtbl, pvtbl, false);
            }

            private int CustomQueryInterface(IntPtr This, Guid riid, out IntPtr ppvObject)
            {
                int result;
                if (this.IsComObject(This, riid, out ppvObject, out result))
                {
                    return result;
                }

                if (riid == IID_IManagedObject ||
                    riid == IID_IProvideClassInfo ||
                    riid == IID_IMarshal ||
                    riid == IID_IRpcOptions)
                {
                    ppvObject = IntPtr.Zero;
                    return E_NOINTERFACE;
                }

                if (riid == IID_IUnknown)
                {
                    ppvObject = This;
                    this.saveVtbl.AddRef(This);
                    return S_OK;
                }

                return this.DefaultQueryInterface(This, riid, out ppvObject);
            }

            public bool IsComObject(IntPtr This, Guid riid, out IntPtr ppvObject, out int hr)
            {
                lock (syncObject)
                {
                    try
                    {
                        Marshal.StructureToPtr(this.saveVtbl, this.pvtbl, false);
                        object obj = Marshal.GetObjectForIUnknown(This);

                        if (Marshal.IsComObject(obj))
                        {
                            hr = this.saveVtbl.QueryInterface(This, riid, out ppvObject);
                            return true;
                        }
                    }
                    finally
                    {
                        Marshal.StructureToPtr(this.newVtbl, this.pvtbl, false);
                    }
                }

                hr = E_NOINTERFACE;
                ppvObject = IntPtr.Zero;
                return false;
            }

            private int DefaultQueryInterface(IntPtr This, Guid riid, out IntPtr ppvObject)
            {
                int r;
                lock (syncObject)
                {
                    try
                    {
                        Marshal.StructureToPtr(this.saveVtbl, this.pvtbl, false);
                        r = this.saveVtbl.QueryInterface(This, riid, out ppvObject);
                    }
                    finally
                    {
                        Marshal.StructureToPtr(this.newVtbl, this.pvtbl, false);
                    }
                }

                return r;
            }
        }

        public static void HandleQueryInterface(object This, Type typeOfInterface)
        {
            if (This == null || typeOfInterface == null || typeOfInterface.IsCOMObject)
            {
                return;
            }

            lock (syncObject)
            {
                IntPtr pint = Marshal.GetComInterfaceForObject(This, typeOfInterface);
                IUnknownStruct unk = (IUnknownStruct)Marshal.PtrToStructure(pint, typeof(IUnknownStruct));

                IntPtr pvtbl = unk.pvtbl;

                Vtbl vtorg;
                if (!vtbls.TryGetValue(pvtbl, out vtorg))
                {
                    vtorg = new Vtbl(pvtbl);

                    vtbls.Add(pvtbl, vtorg);
                }

                Marshal.Release(pint);
            }
        }
    }
}
