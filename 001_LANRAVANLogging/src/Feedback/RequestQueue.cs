/*
 * Delivers posted payloads one at a time on a background worker, retrying each failure with
 * growing pauses until it succeeds or the queue shuts down. Post adds a timestamped message to a
 * blocking queue. ProcessPayloads, started by Startup, takes messages in order and records the one
 * in flight as the current message under _gate. Shutdown stops intake, cancels the worker, and
 * writes the current message plus any leftovers as compressed JSON lines into a new file in the
 * offline folder. Files in that folder are fed back into the queue once, either at startup or
 * after the first successful send.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace LANRAVAN.Logging.Feedback
{
    public class RequestQueue<TPayload>
    {      
        private readonly string _offlineStore;
       
        /// <summary>
        /// Receives each payload with its age since first posting; for replayed messages that age
        /// includes the time spent on disk.
        /// </summary>
        private readonly Action<TPayload, TimeSpan> _processor;
      
        private readonly BlockingCollection<Message> _blockingCollection;
      
        private object _gate = new object();
        
        /// <summary>
        /// Set as soon as the replay task is scheduled, not when it finishes, so later calls never
        /// schedule another.
        /// </summary>
        private bool _hasProcessedOfflineEntries;
        
        /// <summary>
        /// Whoever clears this to null takes over the message: the worker after a successful send,
        /// or Shutdown before saving it.
        /// </summary>
        private Message _currentMessage;

        /// <summary>
        /// Cancelling makes the worker's consuming loop throw OperationCanceledException, which
        /// ends ProcessPayloads.
        /// </summary>
        private readonly CancellationTokenSource _shutdown = new CancellationTokenSource();

        public RequestQueue(string offlineStore, Action<TPayload, TimeSpan> processor)
        {                    
            _offlineStore = offlineStore;
            _processor = processor;
            _blockingCollection = new BlockingCollection<Message>(new ConcurrentQueue<Message>());
        }

        public void Shutdown()
        {
            // Stops new posts, and stops the consumer taking more, so the save below drains the rest.
            _blockingCollection.CompleteAdding();
            _shutdown.Cancel();

            // Gives the worker a moment to observe the cancellation before its current message is
            // taken over.
            Thread.Sleep(500);

            var firstMessage = GetCurrentMessage();
            SetCurrentMessage(null);

            if (firstMessage == null && _blockingCollection.Count == 0)
            {
                return;
            }

            SaveMessagesToOfflineStore(firstMessage);
        }

        public void Wait(int timeoutMs)
        {
            // After this call, Post throws because the collection no longer accepts items.
            _blockingCollection.CompleteAdding();

            // Polls every 10 ms until nothing is queued or in flight, or until the timeout passes;
            // with timeoutMs 0 it checks once and sleeps at most 10 ms.
            var startMs = new TimeSpan(DateTime.Now.Ticks).TotalMilliseconds;

            do
            {
                if (GetCurrentMessage() == null && _blockingCollection.Count == 0)
                {
                    break;
                }

                Thread.Sleep(10);

            } while (new TimeSpan(DateTime.Now.Ticks).TotalMilliseconds - startMs <= timeoutMs);
        }
                      
        private void SaveMessagesToOfflineStore(Message firstMessage)
        {
            if (!Directory.Exists(_offlineStore))
            {
                Directory.CreateDirectory(_offlineStore);
            }

            // Each shutdown writes a new GUID-named file, so earlier saves are never overwritten.
            var name = Path.Combine(_offlineStore, Guid.NewGuid().ToString());

            using (var stream = new FileStream(Path.ChangeExtension(name, "ofl1"), FileMode.Create, FileAccess.Write))
            using (var cstream = new DeflateStream(stream, CompressionMode.Compress))
            using (var writer = new StreamWriter(cstream))
            {
                var serializer = JsonSerializer.Create(new JsonSerializerSettings
                {
                    Formatting = Formatting.None
                });

                if (firstMessage != null)
                {
                    WriteMessage(serializer, writer, firstMessage);
                }

                // The consumer has stopped taking items, so every remaining one is written.
                foreach (var message in _blockingCollection.GetConsumingEnumerable())
                {
                    WriteMessage(serializer, writer, message);
                }
            }
        }

        private static void WriteMessage(JsonSerializer serializer, StreamWriter writer, Message message)
        {
            serializer.Serialize(writer, message);

            // Blank lines separate the records; ProcessEntries reads one record per line and skips
            // the empty ones, which works because Formatting.None keeps each record on a single
            // line.
            writer.WriteLine();
            writer.WriteLine();
        }

        public void Startup(bool processOfflineItemsOnStartup = false)
        {
            Task.Factory.StartNew(ProcessPayloads, TaskCreationOptions.LongRunning);

            if (processOfflineItemsOnStartup)
            {
                EnsureOfflineEntriesProcessed();
            }
        }

        private void ProcessOfflineEntries()
        {
            Task.Run(() =>
            {
                var directoryInfo = new DirectoryInfo(_offlineStore);
                if (!directoryInfo.Exists)
                {
                    return;
                }

                // A queue that is already shut down cannot take replayed items, so the replay
                // stops here and the files stay on disk.
                if (_blockingCollection.IsAddingCompleted)
                {
                    return;
                }

                foreach (var file in directoryInfo.EnumerateFileSystemInfos("*.ofl1"))
                {
                    // Errors are swallowed only while the queue still accepts items. Once adding
                    // is complete, the exception ends the replay after the finally block deletes
                    // the file.
                    try
                    {
                        // Files last written seven days ago or earlier are not replayed, yet the
                        // finally block deletes them like every other enumerated file.
                        if (DateTimeOffset.UtcNow - (DateTimeOffset) file.LastWriteTimeUtc < TimeSpan.FromDays(7))
                        {
                            ProcessEntries(file.FullName);
                        }
                    }
                    catch (Exception) when (!_blockingCollection.IsAddingCompleted)
                    {
                        // A corrupt file is skipped and the replay goes on with the next one.
                    }
                    finally
                    {
                        file.Delete();
                    }
                }
            });
        }

        private void ProcessEntries(string file)
        {
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
            using (var deflate = new DeflateStream(stream, CompressionMode.Decompress))
            using (var reader = new StreamReader(deflate))
            {
                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine();
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }

                    // Replayed messages keep their original PostedTime and go behind whatever is
                    // already queued.
                    var message = JsonConvert.DeserializeObject<Message>(line);
                    _blockingCollection.Add(message);
                }
            }
        }

        private void ProcessPayloads()
        {
            foreach (var message in _blockingCollection.GetConsumingEnumerable(_shutdown.Token))
            {
                // The pause restarts at 10 seconds for each new message.
                var sleepTime = TimeSpan.FromSeconds(10);

                SetCurrentMessage(message);

                var retryAttempt = false;

                do
                {
                    try
                    {
                        var currentMessage = GetCurrentMessage();

                        if (currentMessage != null)
                        {
                            // Retries keep re-reading the current message because Shutdown may
                            // clear it and take ownership of saving it; the retries then stop.
                            _processor(currentMessage.Payload, DateTimeOffset.UtcNow - currentMessage.PostedTime);
                            SetCurrentMessage(null);

                            retryAttempt = false;

                            // When Startup was called without offline processing, the first
                            // successful send is what triggers the replay.
                            EnsureOfflineEntriesProcessed();
                        }
                    }
                    catch (Exception)
                    {
                        retryAttempt = true;

                        Thread.Sleep((int) sleepTime.TotalMilliseconds);
                        // The pause doubles after each failure, capped at 600 seconds: 10, 20, 40,
                        // 80, 160, 320, then 600 for every later retry.
                        sleepTime = TimeSpan.FromSeconds(Math.Min(sleepTime.TotalSeconds * 2, 600));
                    }
                } while (retryAttempt && GetCurrentMessage() != null);
            }
        }

        private void EnsureOfflineEntriesProcessed()
        {
            // The check is repeated under _gate, so the replay is scheduled at most once even when
            // Startup and the worker arrive together.
            if (!_hasProcessedOfflineEntries)
            {
                lock (_gate)
                {
                    if (!_hasProcessedOfflineEntries)
                    {
                        ProcessOfflineEntries();

                        _hasProcessedOfflineEntries = true;
                    }
                }
            }
        }     

        public void Post(TPayload payload)
        {
            // Throws InvalidOperationException once Wait or Shutdown has completed adding.
            _blockingCollection.Add(new Message()
            {
                Payload = payload,
                PostedTime = DateTimeOffset.UtcNow
            });
        }

        private void SetCurrentMessage(Message message)
        {
            lock (_gate)
            {
                _currentMessage = message;
            }
        }

        private Message GetCurrentMessage()
        {
            lock (_gate)
            {
                return _currentMessage;
            }
        }

        /// <summary>
        /// Public setters let Json.NET rebuild messages from the offline files.
        /// </summary>
        private class Message
        {
            public DateTimeOffset PostedTime { get; set; }

            public TPayload Payload { get; set; }
        }
    }
}
