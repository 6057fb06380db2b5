/*
 * Drives a VISA session class that is loaded by reflection from a DLL found next to the executing
 * assembly. Each member looks up the matching property or method by name and parameter types, then
 * invokes it on the one instance created in the constructor. Open must come before any register
 * access. Close or Dispose ends the session.
 */
namespace Agilent.ModularInstruments.TRxModule.Security.SecureStorage
{
    using System;
    using System.IO;
    using System.Reflection;

    internal class VisaSession
    {
        private Assembly mCommonIO;
        private Type mVisaSessionType;
        private object mVisaSession;

        public VisaSession()
        {
            // The DLL path comes from this assembly's own location, so the DLL must be installed
            // in the same directory. LoadFrom throws if the file is missing.
            string strDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string strCommonIOModule = @"Agilent.ObtPhysics.ModuleDriver.Common.IO.dll";
            string strCommonIO = Path.Combine(strDirectory, strCommonIOModule);
            mCommonIO = System.Reflection.Assembly.LoadFrom(strCommonIO);
            mVisaSessionType = mCommonIO.GetType(@"Agilent.ModularInstruments.Common.IO.VisaSession");
            mVisaSession = Activator.CreateInstance(mVisaSessionType);
        }

        public short ModelCode
        {
            // Each property read is an uncached reflection lookup. The cast unboxes the returned
            // object, so the target property must return exactly short or string.
            get { return (short)mVisaSessionType.GetProperty("ModelCode").GetValue(mVisaSession, null); }
        }

        public string ModelName
        {
            get { return (string)mVisaSessionType.GetProperty("ModelName").GetValue(mVisaSession, null); }
        }

        public short SlotNumber
        {
            get { return (short)mVisaSessionType.GetProperty("SlotNumber").GetValue(mVisaSession, null); }
        }

        /// <summary>
        /// Both overloads let exceptions, wrapped by reflection, reach the caller.
        /// </summary>
        public void Open(string resource, int timeout, bool simulated)
        {
            MethodInfo minfo = mVisaSessionType.GetMethod("Open", new Type[] { typeof(string), typeof(int), typeof(bool) });
            minfo.Invoke(mVisaSession, new object[] { resource, timeout, simulated });
        }

        public void Open(string resource, int timeout, bool simulated, bool exclusive)
        {
            // The overload is chosen by its exact parameter types. If no method matches, minfo is
            // null and the call fails with a NullReferenceException.
            MethodInfo minfo = mVisaSessionType.GetMethod("Open", new Type[] { typeof(string), typeof(int), typeof(bool), typeof(bool) });
            minfo.Invoke(mVisaSession, new object[] { resource, timeout, simulated, exclusive });
        }

        public int GetSessionAttribute(int attribute)
        {
            MethodInfo minfo = mVisaSessionType.GetMethod("GetSessionAttribute", new Type[] { typeof(int) });
            return (int)minfo.Invoke(mVisaSession, new object[] { attribute });
        }

        public void Close()
        {
            // The lookup is by name alone, so an overloaded Close would raise
            // AmbiguousMatchException.
            MethodInfo minfo = mVisaSessionType.GetMethod("Close");
            minfo.Invoke(mVisaSession, null);
        }

        public void Dispose()
        {
            MethodInfo minfo = mVisaSessionType.GetMethod("Dispose");
            minfo.Invoke(mVisaSession, null);
        }

        // Move data from BAR to RAM.
        public int[] MoveIn32(short bar, long barOffset, int numToRead)
        {
            // Reads numToRead 32-bit words starting at barOffset within the given BAR and returns
            // them as a new array.
            MethodInfo minfo = mVisaSessionType.GetMethod("MoveIn32", new Type[] { typeof(short), typeof(long), typeof(int) });
            return (int[])minfo.Invoke(mVisaSession, new object[] { bar, barOffset, numToRead });
        }

        public void MoveOut32(short bar, long barOffset, int length, int[] dataArray)
        {
            MethodInfo minfo = mVisaSessionType.GetMethod("MoveOut32", new Type[] { typeof(short), typeof(long), typeof(int), typeof(int[]) });
            // Writes length words from dataArray to the BAR starting at barOffset.
            minfo.Invoke(mVisaSession, new object[] { bar, barOffset, length, dataArray });
        }

        // In32() and Out32() write or read a 32-bit integer
        public int In32(short BAR, int offset)
        {
            // This overload takes an int offset. The long overload below is chosen when the caller
            // passes a long, and each maps to the target method with the same parameter types.
            MethodInfo minfo = mVisaSessionType.GetMethod("In32", new Type[] { typeof(short), typeof(int) });
            return (int)minfo.Invoke(mVisaSession, new object[] { BAR, offset });
        }

        public int In32(short bar, long barOffset)
        {
            MethodInfo minfo = mVisaSessionType.GetMethod("In32", new Type[] { typeof(short), typeof(long) });
            return (int)minfo.Invoke(mVisaSession, new object[] { bar, barOffset });
        }

        public void Out32(short BAR, int offset, int value)
        {
            // Writes one 32-bit value at an int offset. The long-offset overload below resolves
            // the target method the same way.
            MethodInfo minfo = mVisaSessionType.GetMethod("Out32", new Type[] { typeof(short), typeof(int), typeof(int) });
            minfo.Invoke(mVisaSession, new object[] { BAR, offset, value });
        }

        public void Out32(short bar, long barOffset, int writeValue)
        {
            MethodInfo minfo = mVisaSessionType.GetMethod("Out32", new Type[] { typeof(short), typeof(long), typeof(int) });
            minfo.Invoke(mVisaSession, new object[] { bar, barOffset, writeValue });
        }

    }
}
