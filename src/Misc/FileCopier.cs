/*
 * Copies one file at a time to a destination while a FileObserver, running on a thread this copier
 * starts in its constructor, samples both files and reports progress through the callbacks set
 * here. Copy registers the file with the shared TransferRateCalculator, points the observer at the
 * pair, and streams the bytes. It then parks the observer, finishes the calculator entry and
 * copies the timestamps. The observer thread keeps running between copies until Stop is called.
 */
using StickCloud.Misc.Transfer;
using System;
using System.IO;
using System.Threading;
using System.Windows;

namespace StickCloud.Misc
{
    class FileCopier
    {
        Action<String, long, long> fileProgressChanged;
        FileInfo sourceFile;
        FileObserver fileObserver;
        Thread fileObserverThread;
        /// <summary>
        /// Shared with the observer and with whoever created this copier, so totals read from it
        /// include this copier's files.
        /// </summary>
        TransferRateCalculator transferRateCalculator;
        public FileCopier(TransferRateCalculator transferRateCalculator) 
        {
            fileProgressChanged = (filename, transferredSize, size) => { };
            this.transferRateCalculator = transferRateCalculator;
            
            fileObserver = new FileObserver(transferRateCalculator);
            fileObserverThread = new Thread(fileObserver.DoWork);
            fileObserverThread.Start();
        }

        public void Copy(FileInfo SourceFile, FileInfo DestFile)
        {
            // It is never cleared afterwards, so getSourceFile names the last file copied once a
            // copy has ended.
            sourceFile = SourceFile;


            using (FileStream read = SourceFile.OpenRead())
            {
                long size = read.Length;

                // The existing file is deleted first because File.Open with CreateNew throws if
                // the file is already there. If deletion fails, the path is shown and Copy returns
                // without copying; the using block still closes the source stream.
                if (DestFile.Exists)
                {
                    try
                    {
                        DestFile.Delete();
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(DestFile.FullName, "Error on deletion", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                using (FileStream write = File.Open(DestFile.FullName, FileMode.CreateNew))
                {
                    // The entry is keyed by the source's full path, the same key later passed to
                    // Finish.
                    transferRateCalculator.Add(new TransferData(sourceFile.FullName, read.Length));
                    fileObserver.SetFiles(sourceFile, DestFile);

                    bool done = false;
                    // done becomes true both on success and when the user answers No. Only Yes
                    // repeats CopyTo.
                    while (!done)
                    {
                        try
                        {
                            read.CopyTo(write);
                            done = true;
                        }
                        // A full drive fails the write with an IOException.
                        catch (IOException e)
                        {
                            // Any IOException lands here, not only a full drive, and Yes calls
                            // CopyTo again on the same two streams.
                            MessageBoxResult ret = MessageBox.Show("Not enough memory available. Please free some space on the following drive: " + System.IO.Path.GetPathRoot(DestFile.FullName) + "\nTry again?", "Error", MessageBoxButton.YesNo);
                            if (ret == MessageBoxResult.No)
                            {
                                done = true;
                            }
                        }
                    }
                    
                    
                    write.Close();

                    // Sampling stops until the next file; the observer thread lives on. It stops
                    // before Finish takes the file off the pending list that the observer reads.
                    fileObserver.SetFiles(null, null);
                    transferRateCalculator.Finish(sourceFile.FullName);
                }
                // The timestamps are set after the write stream is disposed, so a pending flush
                // cannot move LastWriteTime again. They are also copied when the user answered No
                // and the copy is partial.
                DestFile.CreationTime = SourceFile.CreationTime;
                DestFile.LastWriteTime = SourceFile.LastWriteTime;
                DestFile.LastAccessTime = SourceFile.LastAccessTime;
            }

            

        }
        public FileInfo getSourceFile() 
        {
            return sourceFile;
        }
        /// <summary>
        /// The action is invoked on the observer's thread, not the caller's, so a handler that
        /// touches WPF controls has to dispatch to the UI thread.
        /// </summary>
        public void SetFileProgressAction(Action<String, long, long> fileProgressAction)
        {
            fileObserver.SetOnChangeAction(fileProgressAction);
        }
        public void SetFileTransferRateAction(Action<double, long, long> fileTransferRateAction) 
        {
            fileObserver.SetOnTransferRateChange(fileTransferRateAction);
        }
        /// <summary>
        /// The observer is parked first and then told to stop. This call does not wait for the
        /// observer thread to exit.
        /// </summary>
        public void Stop() 
        {
            fileObserver.SetFiles(null, null);
            fileObserver.Stop();
        }
    }
}
