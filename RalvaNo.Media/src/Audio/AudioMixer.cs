using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using RalvaNo.Core.Audio;
using RalvaNo.Core.Models;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace RalvaNo.Media.Audio;

/// <summary>
/// The mixing engine. A dedicated thread takes a 10 ms block from each input,
/// applies its settings and accumulates it into the four busses. Each bus then
/// goes to its output device, and recording taps read the mixed busses.
/// </summary>
public sealed partial class AudioMixer : IDisposable
{
   /// <summary>Mix format everywhere: the busses are interleaved stereo.</summary>
   public const int SampleRate = 48_000;
   /// <summary>Engines run on 10 ms blocks (480 frames at 48 kHz).</summary>
   public const int BlockFrames = 480;

   private readonly object _gate = new();
   private readonly List<MixerInput> _inputs = [];
   /// <summary>
   /// Four busses, one per AudioBusId value; MixOne and the peak array index them by the enum's
   /// integer value, so the enum must map onto 0..3.
   /// </summary>
   private readonly float[][] _bus = [.. Enumerable.Range(0, 4).Select(_ => new float[BlockFrames * 2])];
   /// <summary>
   /// One input block is channels × 480 floats; an input with more than 64 channels would not fit
   /// and is skipped by MixOne instead of being read.
   /// </summary>
   private readonly float[] _scratch = new float[64 * BlockFrames]; // up to 64 channels
   private readonly List<(AudioBusId Bus, Action<float[], int> Tap)> _taps = [];
   /// <summary>
   /// Copy-on-write snapshot: replaced whole under the gate so the mixer thread can iterate it
   /// without holding the lock while it reads inputs.
   /// </summary>
   private MixerInput[] _inputArray = [];
   private (AudioBusId Bus, Action<float[], int> Tap)[] _tapArray = [];

   /// <summary>Real-time output per bus (null if no device is configured).</summary>
   private readonly BusOutput?[] _outputs = new BusOutput[4];

   /// <summary>Live levels the engine reads each block; published via Reload.</summary>
   private volatile AudioBusSettings[] _busSettings = null!;

   /// <summary>Last mixed peak per bus (for the monitor panel clip LEDs).</summary>
   private readonly float[] _busPeak = new float[4];

   private Thread? _thread;
   private volatile bool _running;
   private long _skippedBlocks;

   // Output test tone: a short sine burst added to one bus by the mixer thread.
   private int _pingBus = -1, _pingFramesLeft, _pingFramesTotal;
   private double _pingPhase, _pingHz;
   private float _pingLevel;
   private readonly float[] _pingBuf = new float[BlockFrames * 2];

   public AudioMixer(AudioMixerSettings settings, IMixerSource program)
   {
      Settings = settings;
      Program = program;
   }

   public AudioMixerSettings Settings { get; private set; }
   public IMixerSource Program { get; }
   public IReadOnlyList<MixerInput> Inputs { get { lock (_gate) return [.. _inputs]; } }
   public float BusPeak(AudioBusId bus) => _busPeak[(int)bus];

   /// <summary>Test tone into one bus output (routing check): a short sine burst
   /// with a fade-in/out envelope, level ~-24 dBFS by default.</summary>
   public void Ping(AudioBusId bus, double seconds = 0.12, double hz = 880, float level = 0.063f)
   {
      lock (_gate)
      {
         _pingBus = (int)bus;
         // A burst is never shorter than one block: 0.12 s gives 5760 frames, and anything under
         // 480 frames is raised to 480.
         _pingFramesTotal = _pingFramesLeft = Math.Max(BlockFrames, (int)(seconds * SampleRate));
         _pingPhase = 0;
         _pingHz = hz;
         // The tone level is capped at 0.5 so a bad argument cannot drive the bus to full scale.
         _pingLevel = Math.Clamp(level, 0f, 0.5f);
      }
   }

   /// <summary>The mixed block with the test tone added (the bus buffer itself is
   /// untouched: taps and feeders keep the real signal).</summary>
   private float[] WithPing(int busIndex, float[] block, int frames)
   {
      int framesLeft, total;
      double hz;
      float level;
      lock (_gate)
      {
         if (_pingBus != busIndex || _pingFramesLeft <= 0) return block;
         framesLeft = _pingFramesLeft;
         total = _pingFramesTotal;
         hz = _pingHz;
         level = _pingLevel;
      }
      // The tone goes into a private copy so taps and feeders still get the unmodified bus block.
      Array.Copy(block, _pingBuf, frames * 2);
      int fadeLen = Math.Max(1, SampleRate / 125); // 8 ms
      double w = 2 * Math.PI * hz / SampleRate;
      int n = Math.Min(frames, framesLeft);
      for (int f = 0; f < n; f++)
      {
         // Frames already played in this burst, counted across blocks, so the envelope stays
         // continuous at block boundaries.
         int elapsed = total - framesLeft + f;
         // The envelope ramps linearly over the first and last 400 frames (8 ms) and is 1 in
         // between, which avoids clicks at start and end.
         double env = Math.Min(1, (double)Math.Min(elapsed, framesLeft - f) / fadeLen);
         float v = (float)(Math.Sin(_pingPhase) * level * env);
         _pingPhase += w;
         _pingBuf[f * 2] += v;
         _pingBuf[f * 2 + 1] += v;
      }
      lock (_gate)
      {
         // The remaining count is updated under the gate because Ping can restart the burst from
         // another thread at any time.
         _pingFramesLeft -= n;
         if (_pingFramesLeft <= 0) _pingBus = -1;
      }
      return _pingBuf;
   }

   /// <summary>Device failure message for a bus (null when OK or disabled).</summary>
   public string? OutputError(AudioBusId bus) => _outputs[(int)bus]?.Error;

   public void Start()
   {
      if (_running) return;
      _running = true;
      // Highest priority keeps the 10 ms pacing steady against UI and encoder threads.
      _thread = new Thread(Loop) { IsBackground = true, Name = "RalvaNo mixer", Priority = ThreadPriority.Highest };
      _thread.Start();
      // Failed output devices recover on their own: headphones replugged, a
      // driver reset or a machine that woke up later must not need a restart.
      _watchdog = new Timer(_ => RecoverDevices(), null, 1000, 1000);
   }

   /// <summary>Apply new settings: inputs rebuilt, bus levels and outputs applied
   /// live. Taps stay attached.</summary>
   public void Reload(AudioMixerSettings settings)
   {
      Settings = settings;
      // Published as one new array through a volatile field, so the mixer thread sees either all
      // old or all new bus levels, never a mix.
      _busSettings = [.. Enum.GetValues<AudioBusId>().Select(settings.Bus)];
      var fresh = settings.Inputs.Select(i => i.IsProgram ? new MixerInput(i, Program) : new MixerInput(i)).ToList();
      // New inputs are started before the swap so the mixer never reads an input that has not
      // started.
      foreach (var input in fresh) input.Start();
      List<MixerInput> old;
      lock (_gate)
      {
         old = [.. _inputs];
         _inputs.Clear();
         _inputs.AddRange(fresh);
         _inputArray = _inputs.ToArray();
      }
      // Old inputs are disposed outside the gate; a block already running can still hold the old
      // array, and disposal must not stall the mixer's lock.
      foreach (var input in old) input.Dispose();
      foreach (var id in Enum.GetValues<AudioBusId>()) ApplyBusOutput(id);
   }
   /// <summary>(Re)open a bus output to its configured device; the PGM bus falls
   /// back to the system default when none is set.
   /// Idempotent — call again after changing the device in settings.</summary>
   public void ApplyBusOutput(AudioBusId id)
   {
      var name = Settings.Bus(id).OutputDevice;
      if (string.IsNullOrWhiteSpace(name)) name = id == AudioBusId.Master ? BusOutput.DefaultDevice : null;
      var current = _outputs[(int)id];
      // The same device, compared case-insensitively, keeps the running output; only a real change
      // reopens it.
      if (string.Equals(current?.DeviceName, name, StringComparison.OrdinalIgnoreCase)) return;
      // The slot is cleared before the dispose so the mixer thread stops writing into an output
      // that is being closed.
      _outputs[(int)id] = null;
      current?.Dispose();
      if (!string.IsNullOrWhiteSpace(name)) _outputs[(int)id] = new BusOutput(name);
   }

   /// <summary>Tap por barramento: <c>tap</c> recebe o bloco MIXADO do barramento
   /// (pós-mix), na thread do mixer. Um tap lento atrasa o engine inteiro: fazer o
   /// mínimo possível dentro de <c>tap</c> (o buffer é do mixer — copiar síncrono).
   /// Dispose remove.</summary>
   public IDisposable AddTap(AudioBusId bus, Action<float[], int> tap)
   {
      lock (_gate)
      {
         _taps.Add((bus, tap));
         _tapArray = [.. _taps];
      }
      return new TapHandle(this, bus, tap);
   }
   private void RemoveTap(AudioBusId bus, Action<float[], int> tap)
   {
      lock (_gate)
      {
         _taps.RemoveAll(t => t.Bus == bus && ReferenceEquals(t.Tap, tap));
         _tapArray = [.. _taps];
      }
   }
   private sealed class TapHandle(AudioMixer m, AudioBusId b, Action<float[], int> t) : IDisposable
   {
      public void Dispose() => m.RemoveTap(b, t);
   }

   /// <summary>Blocks the wall clock said were due but the mixer never produced:
   /// after a long stall the timeline is re-anchored instead of catching up.</summary>
   public long SkippedBlocks => Interlocked.Read(ref _skippedBlocks);

   private void Loop()
   {
      var clock = Stopwatch.StartNew();
      long produced = 0;
      // Real-time pacing by block COUNT against the wall clock: a block is
      // produced whenever one is due, otherwise the thread sleeps briefly.
      while (_running)
      {
         // Blocks due so far: after 1 s, 48000 / 480 = 100.
         long due = (long)(clock.Elapsed.TotalSeconds * SampleRate / BlockFrames);
         // Ahead of the clock: a short sleep keeps the loop from spinning while it waits for the
         // next block.
         if (produced > due) Thread.Sleep(2);
         else
         {
            // After a stall, up to 50 blocks (0.5 s) are mixed back to back; older ones are
            // dropped and counted, never played late.
            if (due - produced > 50)
            {
               // More than 50 blocks behind (the thread was suspended): keep
               // at most 50 blocks of backlog and count the rest as skipped.
               Interlocked.Add(ref _skippedBlocks, due - 50 - produced);
               produced = due - 50;
            }
            MixOne();
            produced++;
         }
      }
   }

   private void MixOne()
   {
      foreach (var b in _bus) Array.Clear(b);
      // Read once per block so all four busses use the same settings snapshot even if Reload
      // publishes a new one meanwhile.
      var s = _busSettings;
      MixerInput[] inputs;
      (AudioBusId Bus, Action<float[], int> Tap)[] taps;
      lock (_gate)
      {
         inputs = _inputArray;
         taps = _tapArray;
      }

      foreach (var input in inputs)
      {
         int ch = input.Channels;
         if (ch * BlockFrames > _scratch.Length) continue;
         try
         {
            input.Read(_scratch, BlockFrames);
            AudioMixMath.Accumulate(_scratch.AsSpan(0, ch * BlockFrames), ch, BlockFrames, input.Settings, _bus);
         }
         catch
         {
            // one broken input must not kill the mix
         }
      }

      for (int i = 0; i < _bus.Length; i++)
      {
         _busPeak[i] = AudioMixMath.Finish(_bus[i],
            BlockFrames, s != null && i < s.Length ? s[i] : Settings.Bus((AudioBusId)i));
         // The output gets the block with the test tone added; the bus buffer itself stays clean
         // for the taps below.
         _outputs[i]?.Write(WithPing(i, _bus[i], BlockFrames), BlockFrames);
      }

      MixSolo();

      // Taps run after Finish, so they see the post-master mix and not the raw accumulation.
      foreach (var (bus, tap) in taps)
      {
         try
         {
            tap(_bus[(int)bus], BlockFrames);
         }
         catch
         {
            // a broken recorder must not kill the mix
         }
      }
   }

   // ---- Solo bus ------------------------------------------------------------
   // When the program source is a DeckAudioSource, its solo block goes to a
   // separate output device with its own volume; otherwise solo is silent.
   private readonly float[] _soloBuf = new float[BlockFrames * 2];
   private volatile float _soloPeak;

   /// <summary>Solo output device ("" disables). Reopens the device when the name
   /// changes or the current one has failed.</summary>
   public void SetSoloOutput(string? device)
   {
      string name = device?.Trim() ?? string.Empty;
      var current = _soloOutput;
      if (current != null && name.Length > 0
         && string.Equals(current.DeviceName, name, StringComparison.OrdinalIgnoreCase)
         && current.Error == null) return;
      // Empty name with no open output: nothing to do.
      if (current == null && name.Length == 0) return;
      // The field is cleared before the dispose so MixSolo's next read no longer picks up the
      // closing output.
      _soloOutput = null;
      current?.Dispose();
      if (name.Length > 0) _soloOutput = new BusOutput(name);
   }

   /// <summary>Solo volume (0 to 1.5, NaN means unity), independent of the bus
   /// settings.</summary>
   public void SetSoloVolume(double volume) => _soloMix = new() { Volume = double.IsNaN(volume) ? 1 : Math.Clamp(volume, 0, 1.5) };
   private volatile AudioBusSettings _soloMix = new() { Volume = 1 };
   private volatile BusOutput? _soloOutput;

   public float SoloPeak => _soloPeak;

   /// <summary>Solo device failure message (null when OK or disabled).</summary>
   public string? SoloOutputError => _soloOutput?.Error;

   private void MixSolo()
   {
      float peak = 0;
      try
      {
         var program = Program as DeckAudioSource;
         // Calls TakeSolo even when no solo output is open, so the source keeps being drained
         // every block.
         var soloInto = program != null && program.TakeSolo(_soloBuf, BlockFrames);
         var output = _soloOutput;
         if (output != null)
         {
            if (!soloInto) Array.Clear(_soloBuf, 0, BlockFrames * 2); // no solo block: silence, never the stale one
            // Solo uses its own settings, independent of the bus masters.
            peak = AudioMixMath.Finish(_soloBuf, BlockFrames, _soloMix);
            output.Write(_soloBuf, BlockFrames);
         }
      }
      catch
      {
         // a broken solo source must not kill the mix
      }
      // With no solo output or after an exception the peak reads 0.
      _soloPeak = peak;
   }

   /// <summary>Watchdog timer: retries failed output devices every second.</summary>
   private Timer? _watchdog;
   /// <summary>Non-overlap guard for <see cref="RecoverDevices"/>: closing a stalled
   /// render client blocks, and the next timer tick must not run over it.</summary>
   private int _recovering;

   private void RecoverDevices()
   {
      if (Interlocked.Exchange(ref _recovering, 1) != 0) return;
      try
      {
         foreach (var o in _outputs) o?.Recover();
         _soloOutput?.Recover();
      }
      catch
      {
         // the next tick tries again
      }
      finally { Volatile.Write(ref _recovering, 0); }
   }

   public void Dispose()
   {
      // Ending the loop first lets the thread exit; the join is bounded to 200 ms so shutdown
      // cannot hang on a stuck block.
      _running = false;
      try { _watchdog?.Dispose(); } catch { }
      try { _thread?.Join(200); } catch { }
      lock (_gate)
      {
         foreach (var input in _inputs) input.Dispose();
         _inputs.Clear();
         _inputArray = [];
      }
      foreach (var o in _outputs) o?.Dispose();
      _soloOutput?.Dispose();
      _soloOutput = null;
   }

   /// <summary>One real-time output: <see cref="WasapiOut"/> in event mode pulls
   /// from an <see cref="OutputRing"/> the mixer writes into. On device failure
   /// (unplug, stall) the failure message is raised;
   /// <see cref="BusOutput.Recover"/> retries by opening a fresh player.</summary>
   private sealed class BusOutput : IDisposable
   {
      /// <summary>Marks the system default output device.</summary>
      public const string DefaultDevice = "\0default";

      private sealed class Player
      {
         public required WasapiOut Out { get; init; }
         public required OutputRing Ring { get; init; }
         public volatile bool Lost;
      }

      /// <summary>The volatile reference the mixer thread reads in
      /// <see cref="Write"/>; a failed device is replaced by a fresh player.</summary>
      private volatile Player? _player;
      /// <summary>Failed device message (for the UI; null when the output is OK).</summary>
      private volatile string? _error;
      private volatile bool _disposed;
      private long _retryAt;
      private int _retries;
      private readonly object _gate = new();

      /// <summary>Opens the device right away; a failure is kept in
      /// <see cref="Error"/>.</summary>
      public BusOutput(string deviceName)
      {
         DeviceName = deviceName;
         _player = Open(out var error);
         _error = error;
      }

      /// <summary>Device name (<see cref="DefaultDevice"/> marks the system default).</summary>
      public string DeviceName { get; }
      /// <summary>Device failure message (for the UI; null when the output is OK).</summary>
      public string? Error => _error;

      private Player? Open(out string? error)
      {
         error = null;
         WasapiOut? output = null;
         try
         {
            MMDevice? device = null;
            if (DeviceName != DefaultDevice)
            {
               device = AudioDeviceCatalog.Find(DeviceName, DataFlow.Render);
               if (device == null) { error = "Dispositivo não encontrado: " + DeviceName; return null; }
            }
            // Each player gets its own fresh ring, so a reopened device does not start out playing
            // samples queued for the lost one.
            var ring = new OutputRing(SampleRate, BlockFrames, 0);
            output = device == null
               ? new WasapiOut(AudioClientShareMode.Shared, true, 40)
               : new WasapiOut(device, AudioClientShareMode.Shared, true, 40);
            var player = new Player { Out = output, Ring = ring };
            output.PlaybackStopped += (_, e) =>
            {
               // A device failure (unplug, stall) raises the message for the caller
               // and leaves _player alone so Recover() can swap in a fresh one.
               if (e.Exception == null) return;
               player.Lost = true;
               _error = e.Exception.Message;
            };
            output.Init(new RingProvider(ring));
            output.Play();
            return player;
         }
         catch (Exception ex) { error = ex.Message; try { output?.Dispose(); } catch { } return null; }
      }

      /// <summary>Mixer-thread path: push the block into the ring. After a device
      /// failure <see cref="Player.Lost"/> stays true until <see cref="Recover"/>
      /// swaps a fresh player in — no ring write is wasted on a dead device.</summary>
      public void Write(float[] block, int frames)
      {
         var player = _player;
         // A missing or lost player drops the block; the mixer thread never blocks on a device.
         if (player is { Lost: false })
            player.Ring.Write(block.AsSpan(0, frames * 2), frames);
      }

      /// <summary>Watchdog path: if the output failed, try reopening it
      /// (rate-limited with a growing delay of up to 5 s, so a device that stays
      /// gone doesn't spam COM calls).</summary>
      public void Recover()
      {
         if (_disposed) return;
         var player = _player;
         if (player is { Lost: false }) return;
         long now = Environment.TickCount64;
         if (now < Interlocked.Read(ref _retryAt)) return;
         // The delay grows 1 s, 2 s, 3 s… and is capped at 5 s; a successful reopen resets the
         // count.
         Interlocked.Exchange(ref _retryAt, now + Math.Min(5000L, 1000L * ++_retries));
         // Open the new player BEFORE touching the dead one, and swap it in under
         // the gate: Dispose (can race this timer thread at shutdown) must close
         // the player that is live AT THAT MOMENT, or a freshly opened output
         // outlives the mixer until process exit.
         var fresh = Open(out var error);
         if (fresh == null) { _error = error; return; }
         lock (_gate)
            if (_disposed) { Close(fresh); return; }
            else _player = fresh;
         _error = null;
         _retries = 0;
         // The dead player is closed only after the swap, from this timer thread and never from
         // the audio thread.
         if (player != null) Close(player);
      }

      /// <summary>Closes a device output (from the watchdog or Dispose, never from
      /// the audio thread: Stop notifies COM and can block).</summary>
      private static void Close(Player player)
      {
         try { player.Out.Stop(); } catch { }
         try { player.Out.Dispose(); } catch { }
      }
      public void Dispose()
      {
         Player? player;
         // _disposed is set and the player read under the gate, so Recover cannot swap in a player
         // after this point.
         lock (_gate) { _disposed = true; player = _player; }
         if (player != null) Close(player);
      }

      /// <summary>Wraps the ring as an <see cref="IWaveProvider"/>. The first read
      /// is answered with silence; later reads drain the ring.</summary>
      private sealed class RingProvider : IWaveProvider
      {
         private OutputRing mx;
         public RingProvider(OutputRing ring)
            => mx = ring;

         private const int FrameBytes = 2 * sizeof(float);
         private bool _prefilled;
         public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(AudioMixer.SampleRate, 2);
         public int Read(byte[] buffer, int offset, int count)
         {
            int frames = count / FrameBytes;
            if (!_prefilled)
            {
               _prefilled = true;
               Array.Clear(buffer, offset, count);
               // The first callback returns silence so the ring has time to fill before any data
               // is drained.
               return count; // first read: silence
            }
            mx.Read(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, frames * FrameBytes)), frames);
            // Bytes past the last whole frame are zeroed.
            if (count > frames * FrameBytes) Array.Clear(buffer, offset + frames * FrameBytes, count - frames * FrameBytes);
            return count;
         }
      }
   }
}
