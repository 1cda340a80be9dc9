/*
 * Downloads one HTTP resource into a temporary file, then moves it to its final path and runs a
 * callback. If the temporary file already exists, the download resumes from where it ends.
 * downloadItem blocks on the request and on the read loop, updating the two length counters as
 * bytes arrive. GetProcess turns those counters into a fraction from 0 to 1.
 */
using System;
using System.IO;
using System.Net;
using UnityEngine;

namespace LuaFramework
{
    /// <summary>
    /// 资源下载项
    /// </summary>
    public class DownloadItem : MonoBehaviour
    {
        /// <summary>
        /// 下载临时文件路径
        /// </summary>
        public static string m_tempUrl = string.Empty;

        /// <summary>
        /// 本地储存地址
        /// </summary>
        public static string m_localurl = string.Empty;

        /// <summary>
        /// m_fileLength stays 0 until a response arrives and is -1 when the server sends no length.
        /// m_currentLength includes the bytes already in the temp file.
        /// </summary>
        private long m_currentLength;   //当前下载大小
        private long m_fileLength;      //文件总大小

        public DownloadItem()
        { }

        public void Awake()
        {
            m_currentLength = 0;
            m_fileLength = 0;
        }

        /// <summary>
        /// 下载资源文件
        /// </summary>
        /// <param name="targetUrl">下载链接</param>
        /// <param name="stempUrl">临时下载地址</param>
        /// <param name="localUrl">资源地址</param>
        /// <param name="callBack">回调方法</param>
        public void downloadItem(string targetUrl, string stempUrl, string localUrl, Action callBack)
        {

            // Create a new request to the mentioned URL.  

            HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(targetUrl);
            // Add these properties to the oRequest.  

            oRequest.Method = "GET";
            m_currentLength = 0;
            FileStream oFs;
            if (File.Exists(stempUrl))
            {
                //文件已存在
                oFs = File.OpenWrite(stempUrl);
                // Resume example: a 30000-byte temp file sets the Range start to 30000. OpenWrite
                // starts at position 0, so the Seek moves the write position to the end and new
                // bytes are appended.
                m_currentLength = oFs.Length; //设置需要下载大小
                oFs.Seek(m_currentLength, SeekOrigin.Current); //设置每次下载间隔位置
                //设置续传起始与结束点
                oRequest.AddRange(m_currentLength);
            }
            else
            {
                //生成新文件
                oFs = new FileStream(stempUrl, FileMode.Create, FileAccess.Write);
            }

            HttpWebResponse oResponse = null;
            Stream stream = null;
            try
            {
                //Response components.  
                oResponse = (HttpWebResponse)oRequest.GetResponse();
                stream = oResponse.GetResponseStream();
                //总长度，服务器没给长度（-1）时读到结尾为止
                m_fileLength = oResponse.ContentLength < 0 ? -1 : oResponse.ContentLength + m_currentLength;
                int n;
                int bufferSize = 20480;
                while (m_fileLength < 0 || m_currentLength < m_fileLength)
                {
                    Byte[] buffer = new Byte[bufferSize];

                    if (stream.CanRead)
                    {
                        n = stream.Read(buffer, 0, buffer.Length);
                        // A zero-length read means the stream ended. When the total is known, this
                        // is an early end. The exception then skips the move and the callback,
                        // while the finally still closes every stream.
                        if (n == 0)
                        {
                            if (m_fileLength < 0) break;
                            throw new IOException("下载未完成连接就断了");   //临时文件留着，下次续传
                        }
                        m_currentLength += n;
                        oFs.Write(buffer, 0, n);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            finally
            {
                //出错时也要关掉，不然临时文件一直被占着，重试时打不开
                if (oResponse != null) oResponse.Close();
                if (stream != null) stream.Close();
                oFs.Close();
            }
            //转移文件
            File.Move(stempUrl, localUrl);
            if (callBack != null)
                callBack();
        }

        /// <summary>
        /// 获取资源加载进度
        /// </summary>
        /// <returns></returns>
        public float GetProcess()
        {
            //获取加载文件的进度
            if (m_fileLength > 0)
            {
                // Example: 30000 of 100000 gives 0.3. Clamp holds the result within 0 to 1.
                return Mathf.Clamp((float)m_currentLength / m_fileLength, 0, 1f);
            }
            else
            {
                return 0;
            }
        }
    }
}
