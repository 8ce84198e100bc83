using System;
using System.IO;
using Syromex.UpgradeWrap.Tasks;

namespace Syromex.UpgradeWrap.Helpers
{
    public static class StreamHelper
    {
        public const int DefaultBufferSize = 81920;//80KB

        /// <summary>
        /// 讲该流内容复制到指定目标流
        /// </summary>
        /// <param name="This"> 一个流</param>
        /// <param name="destination">指定目标流,该流必须支持Write</param>
        public static void CopyTo(this Stream This, Stream destination)
        {
            CopyTo(This, destination, DefaultBufferSize);
        }

        /// <summary>
        /// 讲该流内容复制到指定目标文件
        /// </summary>
        /// <param name="This"> 一个流</param>
        /// <param name="destinationPath">指定目标文件,该文件如果不存在，则创建文件;如果存在，则增量覆盖</param>
        public static void CopyTo(this Stream This, string destinationPath, int bufferSize = DefaultBufferSize)
        {
            using (Stream destination = File.Create(destinationPath))
            {
                CopyTo(This, destination, bufferSize);
            }
        }

        /// <summary>
        /// 讲该流内容复制到指定目标流
        /// </summary>
        /// <param name="This"> 一个流</param>
        /// <param name="destination">指定目标流,该流必须支持Write</param>
        /// <param name="bufferSize">使用的缓冲大小</param>
        public static void CopyTo(this Stream This, Stream destination, int bufferSize)
        {
            if (bufferSize <= 0)
            {
                throw new ArgumentOutOfRangeException("bufferSize", "Argument Out Of Range NeedPosNum");
            }

            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }

            if (!This.CanRead && !This.CanWrite)
            {
                throw new ObjectDisposedException("Source", "Stream Closed");
            }

            if (!destination.CanRead && !destination.CanWrite)
            {
                throw new ObjectDisposedException("destination", "Stream Closed");
            }

            if (!This.CanRead)
            {
                throw new NotSupportedException("Not Supported Unreadable Stream");
            }

            if (!destination.CanWrite)
            {
                throw new NotSupportedException("Not Supported Unwritable Stream");
            }

            InternalCopyTo(This, destination, bufferSize);
        }

        private static void InternalCopyTo(Stream sourceStream, Stream destStream, int bufferSize)
        {
            int read;
            byte[] buffer = new byte[bufferSize];
            while ((read = sourceStream.Read(buffer, 0, buffer.Length)) != 0)
                destStream.Write(buffer, 0, read);
        }

        /// <summary>
        ///异步复制流到指定文件
        /// </summary>
        /// <param name="This"> 一个流</param>
        /// <param name="destination">指定目标流,该文件如果不存在，则创建文件;如果存在，则增量覆盖</param>
        /// <returns>该异步任务</returns>
        public static AsyncTask CopyToAsync(this Stream This, Stream destination)
        {
            return CopyToAsync(This, destination, DefaultBufferSize);
        }

        /// <summary>
        /// 异步复制流到指定文件
        /// </summary>
        /// <param name="This"> 一个流</param>
        /// <param name="destinationPath">指定目标流,该文件如果不存在，则创建文件;如果存在，则增量覆盖</param>
        /// <param name="bufferSize">使用的缓冲大小</param>
        /// <returns>该异步任务</returns>
        public static AsyncTask CopyToAsync(this Stream This, string destinationPath, int bufferSize)
        {
            return CopyToAsync(This, destinationPath, bufferSize, null, null);
        }

        /// <summary>
        /// 异步复制流到指定流
        /// </summary>
        /// <param name="This"> 一个流</param>
        /// <param name="destinationPath">指定目标流,该文件如果不存在，则创建文件;如果存在，则增量覆盖</param>
        /// <param name="bufferSize">使用的缓冲大小</param>
        /// <param name="complted">任务完成时回调</param>
        /// <param name="userState">用户附加状态</param>
        /// <returns>该异步任务</returns>
        public static AsyncTask CopyToAsync(this Stream This, string destinationPath, int bufferSize, AsyncTaskCompletedEventHandler complted, object userState)
        {
            if (bufferSize <= 0)
            {
                throw new ArgumentOutOfRangeException("bufferSize", "Argument Out Of Range NeedPosNum"); 
            }

            if (destinationPath == null)
            {
                throw new ArgumentNullException("destinationPath");
            }

            if (!This.CanRead && !This.CanWrite)
            {
                throw new ObjectDisposedException("Source", "Stream Closed");
            }

            if (!This.CanRead)
            {
                throw new NotSupportedException("Not Supported Unreadable Stream");
            }

            AsyncCopyStreamToFile task = new AsyncCopyStreamToFile(This, destinationPath, bufferSize, complted, userState);
            return task;
        }

        public static AsyncTask CopyToAsync(this Stream This, Stream destination, AsyncTaskCompletedEventHandler complted, object userState)
        {
            return CopyToAsync(This, destination, DefaultBufferSize, complted, userState);
        }

        public static AsyncTask CopyToAsync(this Stream This, Stream destination, int bufferSize)
        {
            return CopyToAsync(This, destination, bufferSize, null, null);
        }

        public static AsyncTask CopyToAsync(this Stream This, Stream destination, int bufferSize, AsyncTaskCompletedEventHandler complted, object userState)
        {
            if (bufferSize <= 0)
            {
                throw new ArgumentOutOfRangeException("bufferSize", "Argument Out Of Range NeedPosNum");
            }

            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }

            if (!This.CanRead && !This.CanWrite)
            {
                throw new ObjectDisposedException("Source", "Stream Closed");
            }

            if (!destination.CanRead && !destination.CanWrite)
            {
                throw new ObjectDisposedException("destination", "Stream Closed");
            }

            if (!This.CanRead)
            {
                throw new NotSupportedException("Not Supported Unreadable Stream");
            }

            if (!destination.CanWrite)
            {
                throw new NotSupportedException("Not Supported Unwritable Stream");
            }

            AsyncCopyStreamTask task = new AsyncCopyStreamTask(This, destination, bufferSize, complted, userState);
                
            return task;
        }
    }
}
