/*
 * Sends a file to the remote peer over XMODEM on a background thread, allowing one transfer at a
 * time per instance. `sendFile` takes a transfer lease from the child for writing and starts the
 * child's protocol-reply reader. It then lets `XModemSender` drive the exchange, reading replies
 * with timeouts and reporting progress back to the child. A shared cancel flag, set by
 * `CancelTransfer`, is checked both while waiting for replies and by the sender. Cleanup always
 * ends the reply reader, re-enables remote printing and releases the lease.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Xml.XPath;
using Microsoft.Web.WebView2.Core;

namespace FoxTerm
{
    class XModem
    {
        // Builds an XMODEM-CRC packet (SOH + block + inverse + 128 data bytes + CRC16).
        void PreparePacket(byte[] sData, int srcCount)
        {
            m_transferBuffer = XModemSender.Packet(sData, srcCount, 1, true);
        }

        public void CancelTransfer()
        {
            cancelled = true;
        }

        internal XModem(MDIChild child)
        {
            this.child = child;
        }

        // Fire-and-forget: transfer-level failures are reported from the background thread.
        public void sendFile(string filename)
        {
            // A second call while the worker thread is alive throws instead of starting a parallel
            // transfer.
            if (worker != null && worker.IsAlive)
            {
                throw new InvalidOperationException("A transfer is already running.");
            }

            TransferLease lease = child.AcquireTransfer();
            Action<byte[]> write = lease.Write;
            try
            {
                // If starting the reply reader fails, the lease is released and the exception
                // rethrown, so no thread is started and the write channel is not left held.
                child.ProtocolReplies.Begin();
            }
            catch
            {
                lease.Dispose();
                throw;
            }
            cancelled = false;
            // Remote-host printing stays suspended for the whole transfer and is re-enabled in the
            // `finally` block.
            child.m_haultRemoteHostPrinting = true;
            worker = new Thread(() =>
            {
                try
                {
                    using (var file = new System.IO.FileStream(
                        filename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        var sender = new XModemSender(write,
                            timeout => child.ProtocolReplies.Read(timeout, () => cancelled),
                            () => cancelled);
                        sender.Send(file, (sent, total, errors)
                            => child.FileTransferUpdate(sent, total, errors));
                        child.LogInfo("XMODEM transfer acknowledged by the remote peer.");
                    }
                }
                catch (Exception ex)
                {
                    new System.Diagnostics.StackTrace(ex, true);
                    // Cancellation is logged differently from other failures; neither reaches the
                    // caller, who has already returned.
                    child.LogInfo(ex is OperationCanceledException
                        ? "XMODEM transfer cancelled."
                        : "XMODEM transfer failed: " + ex.Message);
                }
                finally
                {
                    // Cleanup runs on success, failure or cancellation, and the lease is released
                    // last.
                    child.ProtocolReplies.End();
                    child.m_haultRemoteHostPrinting = false;
                    lease.Dispose();
                }
            })
            {
                // A background thread does not keep the application running if it closes
                // mid-transfer.
                IsBackground = true,
                Name = "FoxTerm XMODEM"
            };
            worker.Start();
        }

        readonly MDIChild child;
        /// <summary>
        /// Written from the caller's thread by `CancelTransfer` and read from the worker thread.
        /// </summary>
        volatile bool cancelled;
        Thread worker;
        byte[] m_transferBuffer = new byte[133];
    }

}
