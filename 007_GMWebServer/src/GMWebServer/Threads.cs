/*
 * Passes log and progress messages from request threads to the main thread through a list guarded
 * by a lock. Workers call AddToQueue, which stamps each packet with an ID and appends it under a
 * writer lock. The main loop calls ProcessList, which formats and prints every pending packet and
 * then clears the list under the same lock. Shared IDs tie a file's later progress packets to its
 * first log packet.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GMWebServer
{
    enum eThreadCMD
    {
        AddToLogWindow = 1,
        ProgressUpdate = 2,
    }

    class ThreadPacket
    {
        public eThreadCMD CMD;
        public string ip;
        public string Text;
        public int Size;
        /// <summary>
        /// Fraction of the file sent, from 0.0 to 1.0.
        /// </summary>
        public double Completed;
        public long ID;
    }

    class ThreadPacketManager
    {
        ReaderWriterLock mutex;
        List<ThreadPacket> Pending = null;
        /// <summary>
        /// Last ID handed out, so the first ID allocated is 1.
        /// </summary>
        long MsgHandle = 0;

        public ThreadPacketManager()
        {
            mutex = new ReaderWriterLock();
            Pending = new List<ThreadPacket>();
            MsgHandle = 0;
        }

        /// <summary>
        /// A negative _ID gets a fresh ID from Interlocked.Increment; any other value is reused, so
        /// progress packets carry the ID of their log packet. If the lock can't be taken within 10
        /// seconds, the exception is swallowed and the packet is dropped, but the ID is still
        /// returned.
        /// </summary>
        public long AddToQueue(eThreadCMD _cmd, string _ip, string _text, int _size, double _complete, long _ID)
        {
            long ret = _ID;
            if (_ID < 0)
            {
                ret = Interlocked.Increment(ref MsgHandle);
            }
            ThreadPacket tp = new ThreadPacket();
            tp.CMD = _cmd;
            tp.ip = _ip;
            tp.Text = _text;
            tp.Size = _size;
            tp.Completed = _complete;
            tp.ID = ret;
            try
            {
                mutex.AcquireWriterLock(10000);
                Pending.Add(tp);
                mutex.ReleaseWriterLock();
            }
            catch ( Exception )
            {
            }
            return ret;
        }

        public long AddToQueue(eThreadCMD _cmd, string _ip, string _text, int _size, double _complete)
        {
            return AddToQueue(_cmd, _ip, _text, _size, _complete, -1);
        }

        public void ProcessList()
        {
            try
            {
                // Holds the writer lock for the whole pass, so workers calling AddToQueue wait and
                // no packet arrives between printing and Clear.
                mutex.AcquireWriterLock(10000);
                foreach (ThreadPacket tp in Pending)
                {
                    switch (tp.CMD)
                    {
                        case eThreadCMD.AddToLogWindow:
                            {
                                // Picks a unit by size: 512 prints "512 bytes", 1536 prints "1.50
                                // KB" and 3145728 prints "3.00 MB".
                                double fSize = tp.Size;
                                string szText = "";
                                if (tp.Size < 1024)
                                {
                                    szText = tp.Size.ToString() + " bytes";
                                }
                                else if (tp.Size < (1024 * 1024))
                                {
                                    szText = String.Format("{0:0.00} KB", fSize / 1024.0);
                                }
                                else if (tp.Size < (1024 * 1024 * 1024))
                                {
                                    szText = String.Format("{0:0.00} MB", fSize / 1048576.0);
                                }
                                else
                                {
                                    szText = String.Format("{0:0.00} GB", fSize / 1073741824.0);
                                }
                                // Printed only when -v was given: client IP, size text, then the
                                // packet text.
                                if (Program.Verbosity > 0)
                                {
                                    Console.WriteLine("{0} : {2} : {3}", tp.ip, (int)(tp.Completed * 100), szText, tp.Text);
                                }
                                break;
                            }
                        // Progress packets leave the list without any output.
                        case eThreadCMD.ProgressUpdate:
                            {
                                break;
                            }
                    }
                }
                Pending.Clear();
                mutex.ReleaseWriterLock();
            }
            catch ( Exception )
            {
            }
        }
    }
}
