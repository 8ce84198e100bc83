using System;

namespace Syromex.AntiPiracy
{
    public class AntiPiracyEventArgs : EventArgs
    {
        private AntiPiracyResult result;
        private AntiPiracyErrorCode errorCode;
        private string message;
        private Exception exception;
        private string serverText;
        private byte[] serverKey;
        private UInt64 saveTscp;
        private UInt32 fileChecksum;
        private UInt32 memoryChecksum;
        private string fileName;
        private UInt32 crc32A;
        private UInt64 crc32TickCountA;
        private UInt32 newCrc32;
        private UInt64 newCrc32TickCount;
        private IntPtr buffer;
        private UInt32 bufferLength;
        private UInt32 param;
        private bool checkOnline;
        private int errorNumber;

        public AntiPiracyEventArgs(AntiPiracyResult result, UInt32 errorCode, string message,
            string serverText, byte[] serverKey, UInt64 saveTscp, bool checkOnline)
        {
            this.result = result;
            this.errorCode = (AntiPiracyErrorCode)errorCode;
            this.message = message;
            this.serverText = serverText;
            this.serverKey = serverKey;
            this.saveTscp = saveTscp;
            this.checkOnline = checkOnline;
        }

        public AntiPiracyEventArgs(AntiPiracyResult result, UInt32 errorCode, string message,
            string serverText, byte[] serverKey, UInt64 saveTscp,
            UInt32 fileChecksum, UInt32 memoryChecksum, string fileName,
            UInt32 crc32A, UInt64 crc32TickCountA, UInt32 newCrc32, UInt64 newCrc32TickCount,
            IntPtr buffer, UInt32 bufferLength, UInt32 param, bool checkOnline)
            : this(result, errorCode, message, serverText, serverKey, saveTscp, checkOnline)
        {
            this.fileChecksum = fileChecksum;
            this.memoryChecksum = memoryChecksum;
            this.fileName = fileName;
            this.crc32A = crc32A;
            this.crc32TickCountA = crc32TickCountA;
            this.newCrc32 = newCrc32;
            this.newCrc32TickCount = newCrc32TickCount;
            this.buffer = buffer;
            this.bufferLength = bufferLength;
            this.param = param;
        }

        public AntiPiracyEventArgs(Exception exception, UInt32 errorCode, bool checkOnline)
            : this(AntiPiracyResult.Failure, errorCode, exception.Message, null, null, 0, checkOnline)
        {
            this.exception = exception;
        }

        public AntiPiracyResult Result
        {
            get { return this.result; }
        }

        public AntiPiracyErrorCode ErrorCode
        {
            get { return this.errorCode; }
        }

        public string Message
        {
            get { return this.message; }
        }

        public Exception Exception
        {
            get { return this.exception; }
        }

        public string ServerText
        {
            get { return this.serverText; }
        }

        public byte[] ServerKey
        {
            get { return this.serverKey; }
        }

        public UInt64 SaveTscp
        {
            get { return this.saveTscp; }
        }

        public UInt32 FileChecksum
        {
            get { return this.fileChecksum; }
        }

        public UInt32 MemoryChecksum
        {
            get { return this.memoryChecksum; }
        }

        public string FileName
        {
            get { return this.fileName; }
        }

        public UInt32 Crc32A
        {
            get { return this.crc32A; }
        }

        public UInt64 Crc32TickCountA
        {
            get { return this.crc32TickCountA; }
        }

        public UInt32 NewCrc32
        {
            get { return this.newCrc32; }
        }

        public UInt64 NewCrc32TickCount
        {
            get { return this.newCrc32TickCount; }
        }

        public IntPtr Buffer
        {
            get { return this.buffer; }
        }

        public UInt32 BufferLength
        {
            get { return this.bufferLength; }
        }

        public UInt32 Param
        {
            get { return this.param; }
        }

        public bool CheckOnline
        {
            get { return this.checkOnline; }
        }

        public int ErrorNumber
        {
            get { return this.errorNumber; }
            set { this.errorNumber = value; }
        }
    }
}
