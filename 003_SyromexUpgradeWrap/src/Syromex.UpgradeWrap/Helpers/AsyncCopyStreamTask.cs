using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using Syromex.UpgradeWrap.Tasks;

namespace Syromex.UpgradeWrap.Helpers
{
    public class AsyncCopyStreamTask : AsyncTask
    {
        protected Stream source;
        protected Stream destination;
        private int bufferSize;
        private long total;
        private long copiedLength;

        public AsyncCopyStreamTask(Stream source, Stream destination, int bufferSize) : this(source, destination, bufferSize, null/*off the completed event*/, null)
        {
        }

        public AsyncCopyStreamTask(Stream source, Stream destination, int bufferSize, AsyncTaskCompletedEventHandler complted, object userState)
            : base(complted, userState)
        {
            this.source = source;
            this.destination = destination;
            this.bufferSize = bufferSize;
        }

        protected override bool OnWork(object workUserState)
        {
            bool isUnKnowLen = false;
            total = 20971520;
            try
            {
                if (source.CanSeek)
                {
                    total = source.Length - source.Position;
                }
                else
                {
                    total = source.Length;
                }
            }
            catch (Exception ex)
            {
                isUnKnowLen = true;
                Trace.Write(ex.ToString(), "CopyStream GetLength Error");
            }

            copiedLength = 0;

            if (total > 0)
            {
                int bytesRead = 0;
                int old_progress = 0;
                if (bufferSize > total)
                {
                    bufferSize = Math.Max(4096/*block size*/, (int)total);
                }
                byte[] buffer = new byte[bufferSize];//as [buffer size] bytes block to read from stream
                while (!IsCancelled
                    && (bytesRead = source.Read(buffer, 0/*start at 0*/, buffer.Length)) > 0)
                {
                    //内容为批量读取与写入
                    destination.Write(buffer, 0, bytesRead);
                    copiedLength += bytesRead;

                    int progres = (int)(copiedLength * 100 / total);
                    if (isUnKnowLen && progres >= 90)
                    {
                        total += 20971520;
                        progres = (int)(copiedLength * 100 / total);
                    }
                    if (progres > old_progress)
                    {
                        if (!IsCancelled)
                        {
                            OnProgress(progres, source);
                        }
                        old_progress = progres;
                    }
                    if (!isUnKnowLen && copiedLength >= total) break;
                }
                //isUnKnowLen是由于Content-Length不存在导致的不明确总长度情况
                if (isUnKnowLen && !this.IsCancelled && this.IsSuccess)
                {
                    total = copiedLength;
                    if (old_progress < 100)
                    {
                        old_progress = 100;
                        OnProgress(old_progress, source);
                    }
                }
            }

            return copiedLength == total;
        }

        public long TotalLength
        {
            get
            {
                return total;
            }
        }

        public long CopiedLength
        {
            get
            {
                return copiedLength;
            }
        }
    }

    /// <summary>
    /// 将文件内容复制到指定流
    /// </summary>
    public class AsyncCopyFileToStream : AsyncCopyStreamTask
    {
        string sourcePath;
        public AsyncCopyFileToStream(string sourcePath, Stream destination, int bufferSize, AsyncTaskCompletedEventHandler complted, object userState)
            : base(null, destination, bufferSize, complted, userState)
        {
            this.sourcePath = sourcePath;
        }

        protected override bool OnWork(object workUserState)
        {
            using (source = File.OpenRead(sourcePath))
            {
                return base.OnWork(workUserState);
            }
        }
    }

    /// <summary>
    /// 将文件内容写入指定文件
    /// 如果不存在，则创建文件;如果存在，则增量覆盖
    /// </summary>
    public class AsyncCopyStreamToFile : AsyncCopyStreamTask
    {
        string destPath;
        public AsyncCopyStreamToFile(Stream source, string destPath, int bufferSize, AsyncTaskCompletedEventHandler complted, object userState)
            : base(source, null, bufferSize, complted, userState)
        {
            this.destPath = destPath;
        }

        protected override bool OnWork(object workUserState)
        {
            FileInfo fi = new FileInfo(destPath);
            if (!fi.Directory.Exists)
            {
                fi.Directory.Create();
            }

            using (destination = fi.Create())
            {
                return base.OnWork(workUserState);
            }
        }
    }

    /// <summary>
    /// 以混合的方式将文件复制到文件
    /// </summary>
    public class AsyncCopyFileToFile : AsyncCopyStreamTask
    {
        string sourcePath;
        string destPath;
        public AsyncCopyFileToFile(string sourcePath, string destPath, int bufferSize, AsyncTaskCompletedEventHandler complted, object userState)
            : base(null, null, bufferSize, complted, userState)
        {
            this.sourcePath = sourcePath;
            this.destPath = destPath;
        }

        protected override bool OnWork(object workUserState)
        {
            using (source = File.OpenRead(sourcePath))
            {
                FileInfo fi = new FileInfo(destPath);
                if (!fi.Directory.Exists)
                {
                    fi.Directory.Create();
                }

                using (destination = fi.Create())
                {
                    return base.OnWork(workUserState);
                }
            }
        }
    }
}
