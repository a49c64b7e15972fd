using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using RalvaNo.Core.Models;

namespace RalvaNo.Media.Audio;

/// <summary>
/// Feeds one mix bus into a raw PCM stream (an FFmpeg audio input pipe): 10 ms
/// blocks from the mixer are converted to s16le stereo and written from a
/// dedicated writer thread, so a slow pipe never stalls the mixer. Queue depth is
/// bounded (3 s): past that the oldest blocks are dropped.
/// </summary>
public sealed class BusFeeder : IDisposable
{
   // prefixSilenceSeconds primes the stream with zeros (at most 10 s).
   private const int MaxPooled = 32;
   private const int MaxGapBlocks = 3000;
   private readonly AudioMixer _mixer;
   /// <summary>Converted blocks waiting for the writer; buffers of the normal
   /// block size are recycled through the pool.</summary>
   private readonly Queue<byte[]> _queue = new();
   private readonly Stack<byte[]> _pool = new();
   private readonly object _gate = new();
   private readonly Stream _target;
   private readonly IDisposable _tap;
   private readonly Thread _writer;
   private long _skippedSeen;
   private volatile bool _running = true;

   public BusFeeder(AudioMixer mixer, AudioBusId bus, Stream target,
      double prefixSilenceSeconds = 0)
   {
      _target = target;
      _mixer = mixer;
      _skippedSeen = mixer.SkippedBlocks;
      int prefix = (int)Math.Round(Math.Clamp(prefixSilenceSeconds, 0, 10) * AudioMixer.SampleRate);
      // One s16le stereo frame is 4 bytes: 1 s of lead-in is 48000 × 4 = 192000 zero bytes.
      if (prefix > 0) lock (_gate) _queue.Enqueue(new byte[prefix * 4]);
      _tap = mixer.AddTap(bus, OnBlock);
      _writer = new Thread(Pump) { IsBackground = true, Name = "RalvaNo bus feeder" };
      _writer.Start();
   }

   public Exception? Error { get; private set; }

   /// <summary>One interleaved stereo block → pooled s16le block; runs on the
   /// mixer thread and only moves references under the lock.</summary>
   private void OnBlock(float[] block, int frames)
   {
      int bytes = frames * 2 * sizeof(short);
      // Blocks the mixer skipped are written as silence (at most MaxGapBlocks),
      // so the stream keeps pace with real time.
      byte[]? gap = null;
      long skipped = _mixer.SkippedBlocks;
      if (skipped != _skippedSeen)
      {
         // At most 3000 blocks (30 s) of silence are inserted, whatever the number of skipped
         // blocks.
         long missing = Math.Min(skipped - _skippedSeen, MaxGapBlocks);
         _skippedSeen = skipped;
         if (missing > 0) gap = new byte[missing * bytes];
      }
      byte[] converted;
      lock (_gate)
         converted = _pool.Count > 0 && _pool.Peek().Length == bytes ? _pool.Pop() : new byte[bytes];
      for (int i = 0, j = 0; i < frames * 2; i++, j += sizeof(short))
      {
         // Samples are clamped to the 16-bit range, so a mix above full scale clips instead of
         // wrapping around.
         short s = (short)Math.Clamp((int)Math.Round(block[i] * 32767f), -32768, 32767);
         converted[j] = (byte)s;
         converted[j + 1] = (byte)(s >> 8);
      }
      lock (_gate)
      {
         // More than 300 queued blocks (3 s) means the pipe is behind; the oldest is dropped so
         // memory stays bounded.
         if (_queue.Count > 300) Recycle(_queue.Dequeue()); // falling behind: drop the oldest
         if (gap != null) _queue.Enqueue(gap);
         _queue.Enqueue(converted);
         Monitor.Pulse(_gate);
      }
   }

   private void Recycle(byte[] buffer)
   {
      if (buffer.Length == AudioMixer.BlockFrames * 4 && _pool.Count < MaxPooled)
         _pool.Push(buffer);
   }

   private void Pump()
   {
      try
      {
         while (_running)
         {
            byte[]? block;
            lock (_gate)
            {
               while (_queue.Count == 0 && _running) Monitor.Wait(_gate, 200);
               block = _queue.Count > 0 ? _queue.Dequeue() : null;
            }
            if (block != null)
            {
               _target.Write(block, 0, block.Length);
               // The count is read without the gate; a race only costs or skips one flush.
               if (_queue.Count == 0) _target.Flush(); // latency: flush whenever drained
               lock (_gate) Recycle(block);
            }
         }
      }
      catch (Exception ex) { Error = ex; } // pipe closed: the muxer simply stops hearing this bus
   }

   public void Dispose()
   {
      _running = false;
      // The tap is removed first so the mixer thread stops queueing blocks before the writer is
      // woken to exit.
      _tap.Dispose();
      lock (_gate) Monitor.PulseAll(_gate);
      try { _writer.Join(300); } catch { }
   }
}
