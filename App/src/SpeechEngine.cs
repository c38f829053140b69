/*
 * Captures microphone audio through the winmm waveIn API and turns speech into text with the Vosk
 * library. Recognize works in one of two modes. It either feeds a supplied byte array to the
 * recognizer, or opens an input device through OpenDevice, queues four buffers and polls them
 * until it gets a result, is cancelled or hits a 12-second limit. Progress is reported through the
 * notify callback. GetInputDevices, DescribeDevices and RunRecordingTest report which devices and
 * formats work, sharing GetCaptureFormats and ThrowOnError. Native handles and unmanaged memory
 * are released in finally blocks, with waveInReset before unprepare and waveInClose after the
 * buffers are freed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace App
{
    internal static class SpeechEngine
    {
        /// <summary>
        /// Reads one value name from each of three registry keys and returns true at the first key
        /// whose value equals a table string, ignoring case. A missing key or value becomes an
        /// empty string through Convert.ToString. Security, access or I/O errors just move on to
        /// the next key.
        /// </summary>
        internal static bool HasRegistryEntry()
        {
            string[] keys = { Localization.StringTable.CachedString241(), Localization.StringTable.CachedString242(), Localization.StringTable.CachedString243() };
            foreach (string key in keys)
            {
                try
                {
                    if (string.Equals(Convert.ToString(Registry.GetValue(key, Localization.StringTable.CachedString244(), null)), Localization.StringTable.CachedString245(), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (System.Security.SecurityException) { }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }

            return false;
        }

        /// <summary>
        /// The first entry always has id uint.MaxValue, the WAVE_MAPPER id that lets Windows choose
        /// the default input. Real devices follow by index, and any index whose capability query
        /// fails is left out, so list positions need not match device ids.
        /// </summary>
        internal static List<InputDevice> GetInputDevices()
        {
            List<InputDevice> devices = new List<InputDevice> { new InputDevice { DeviceId = uint.MaxValue, DeviceName = Localization.StringTable.CachedString246() } };
            for (uint index = 0; index < WaveInGetNumDevs(); index++)
            {
                if (WaveInGetDevCaps(new UIntPtr(index), out DeviceCaps caps, (uint)Marshal.SizeOf(typeof(DeviceCaps))) == 0)
                    devices.Add(new InputDevice { DeviceId = index, DeviceName = caps.productName });
            }
            return devices;
        }

        [DllImport("winmm.dll", EntryPoint = "waveInGetNumDevs")]
        private static extern uint WaveInGetNumDevs();

        /// <summary>
        /// Mirrors the native WAVEINCAPSW layout; productName holds at most 32 UTF-16 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 2)]
        private struct DeviceCaps { public ushort manufacturerId; public ushort productId; public uint driverVersion; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string productName; public uint formats; public ushort channels; public ushort reserved; }

        [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", CharSet = CharSet.Unicode)]
        private static extern uint WaveInGetDevCaps(nuint deviceId, out DeviceCaps caps, uint size);

        [DllImport("winmm.dll", EntryPoint = "waveInGetErrorTextW", CharSet = CharSet.Unicode)]
        private static extern uint WaveInGetErrorText(uint error, System.Text.StringBuilder text, uint size);

        private static string GetErrorText(uint error)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder(256);
            // Falls back to a table string when winmm cannot describe the code.
            return WaveInGetErrorText(error, text, 256u) == 0u ? text.ToString() : Localization.StringTable.CachedString247();
        }

        /// <summary>
        /// Zero is the waveIn success code. Any other value becomes an InvalidOperationException
        /// that names the stage, the numeric code and the winmm text for it.
        /// </summary>
        private static void ThrowOnError(uint result, string stage = "Подготовка записи")
        {
            if (result != 0u)
                throw new System.InvalidOperationException(stage + Localization.StringTable.CachedString248() + result + Localization.StringTable.CachedString249() + GetErrorText(result));
        }

        /// <summary>
        /// ToString returns the device name, so the object shows its name wherever it is turned
        /// into text.
        /// </summary>
        internal sealed class InputDevice { internal uint DeviceId; internal string DeviceName; public override string ToString() { return DeviceName; } }

        /// <summary>
        /// Mirrors WAVEFORMATEX; only the PCM fields are filled and extraSize stays 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct WaveFormat { public ushort formatTag; public ushort channels; public uint samplesPerSecond; public uint averageBytesPerSecond; public ushort blockAlign; public ushort bitsPerSample; public ushort extraSize; }

        [DllImport("winmm.dll", EntryPoint = "waveInOpen")]
        private static extern uint WaveInOpen(out nint handle, uint deviceId, ref WaveFormat format, nint callback, nint instance, uint flags);
        [DllImport("winmm.dll", EntryPoint = "waveInPrepareHeader")]
        private static extern uint WaveInPrepareHeader(nint handle, nint header, uint size);
        [DllImport("winmm.dll", EntryPoint = "waveInUnprepareHeader")]
        private static extern uint WaveInUnprepareHeader(nint handle, nint header, uint size);
        [DllImport("winmm.dll", EntryPoint = "waveInAddBuffer")]
        private static extern uint WaveInAddBuffer(nint handle, nint header, uint size);
        [DllImport("winmm.dll", EntryPoint = "waveInStart")]
        private static extern uint WaveInStart(nint handle);
        [DllImport("winmm.dll", EntryPoint = "waveInReset")]
        private static extern uint WaveInReset(nint handle);
        [DllImport("winmm.dll", EntryPoint = "waveInClose")]
        private static extern uint WaveInClose(nint handle);

        private static IEnumerable<WaveFormat> GetCaptureFormats()
        {
            // Candidates come out mono before stereo at each rate, in the order 16000, 44100,
            // 48000 and then 8000 Hz, for eight formats in all.
            uint[] sampleRates = { 16000u, 44100u, 48000u, 8000u };
            ushort[] channelCounts = { 1, 2 };
            foreach (uint sampleRate in sampleRates)
            {
                foreach (ushort channelCount in channelCounts)
                {
                    // 16-bit PCM (formatTag 1): bytes per second is rate × channels × 2 and
                    // blockAlign is channels × 2. For example, 44100 Hz stereo gives 176400 and 4.
                    WaveFormat format = new WaveFormat { formatTag = 1, channels = channelCount, samplesPerSecond = sampleRate, averageBytesPerSecond = sampleRate * channelCount * 2u, blockAlign = (ushort)(channelCount * 2), bitsPerSample = 16, extraSize = 0 };
                    yield return format;
                }
            }
        }

        /// <summary>
        /// Opens deviceId with the first candidate format the driver accepts and returns that
        /// format; handle stays zero until an open succeeds. Each refusal is recorded as rate,
        /// channels and code, and if all eight formats fail a single exception lists them.
        /// Cancellation is checked before every attempt.
        /// </summary>
        private static WaveFormat OpenDevice(out nint handle, uint deviceId, CancellationToken cancellation)
        {
            handle = IntPtr.Zero;
            List<string> errors = new List<string>();
            foreach (WaveFormat candidate in GetCaptureFormats())
            {
                cancellation.ThrowIfCancellationRequested();
                WaveFormat format = candidate;
                // A null callback with flag 0 means winmm sends no notifications; Recognize
                // instead polls the header flags.
                uint result = WaveInOpen(out nint opened, deviceId, ref format, IntPtr.Zero, IntPtr.Zero, 0);
                if (result == 0)
                {
                    handle = opened;
                    return format;
                }
                errors.Add(format.samplesPerSecond + Localization.StringTable.CachedString250() + format.channels + Localization.StringTable.CachedString251() + result);
            }
            throw new InvalidOperationException(Localization.StringTable.CachedString252() + string.Join(Localization.StringTable.CachedString253(), errors) + Localization.StringTable.CachedString254());
        }
        /// <summary>
        /// Averages each interleaved pair of 16-bit samples into one, and treats any channels value
        /// other than 1 as two channels. For example, samples 1000 and -200 give 400, written low
        /// byte first. The output length is data.Length / 4 * 2, so a 10-byte input yields 4 bytes
        /// and the trailing partial frame is dropped.
        /// </summary>
        internal static byte[] ConvertToMono(byte[] data, ushort channels)
        {
            if (channels == 1) return data;
            byte[] mono = new byte[data.Length / 4 * 2];
            int source = 0, target = 0;
            while (source + 3 < data.Length)
            {
                // The addition happens in int, so two full-scale samples cannot overflow before
                // halving.
                short sample = (short)((BitConverter.ToInt16(data, source) + BitConverter.ToInt16(data, source + 2)) / 2);
                mono[target] = (byte)sample;
                mono[target + 1] = (byte)(sample >> 8);
                source += 4;
                target += 2;
            }
            return mono;
        }

        /// <summary>
        /// Builds a text report with one line per device from GetInputDevices. Under each device it
        /// adds one line per candidate format, showing the waveInOpen result code and its text.
        /// </summary>
        internal static string DescribeDevices()
        {
            System.Text.StringBuilder report = new System.Text.StringBuilder();
            foreach (InputDevice device in GetInputDevices())
            {
                report.AppendLine(device.DeviceId + Localization.StringTable.CachedString51() + device.DeviceName);
                foreach (WaveFormat candidate in GetCaptureFormats())
                {
                    WaveFormat format = candidate;
                    // Flag 1 is WAVE_FORMAT_QUERY: winmm only checks whether the format is
                    // supported and opens nothing, so there is no handle to close.
                    uint result = WaveInOpen(out nint handle, device.DeviceId, ref format, IntPtr.Zero, IntPtr.Zero, 1);
                    report.AppendLine(Localization.StringTable.CachedString255() + format.samplesPerSecond + Localization.StringTable.CachedString256() + format.channels + Localization.StringTable.CachedString257() + result + Localization.StringTable.CachedString50() + GetErrorText(result));
                }
            }
            return report.ToString();
        }

        /// <summary>
        /// Checks that the default input (WAVE_MAPPER) opens and accepts one prepared buffer,
        /// without starting capture. It returns a message with the rate and channels on success, or
        /// the message of any exception.
        /// </summary>
        internal static string RunRecordingTest()
        {
            IntPtr device = IntPtr.Zero, header = IntPtr.Zero, buffer = IntPtr.Zero;
            bool prepared = false;
            uint headerSize = (uint)Marshal.SizeOf(typeof(WaveHeader));
            try
            {
                WaveFormat format = OpenDevice(out device, uint.MaxValue, CancellationToken.None);
                // averageBytesPerSecond / 10 is 100 ms of audio; at 16 kHz mono that is 32000 / 10
                // = 3200 bytes.
                buffer = Marshal.AllocHGlobal((int)format.averageBytesPerSecond / 10);
                header = Marshal.AllocHGlobal((int)headerSize);
                WaveHeader waveHeader = new WaveHeader { dataPointer = buffer, bufferLength = format.averageBytesPerSecond / 10 };
                Marshal.StructureToPtr(waveHeader, header, false);
                ThrowOnError(WaveInPrepareHeader(device, header, headerSize), Localization.StringTable.CachedString258());
                // Set right after prepare succeeds, so the finally block unprepares only a header
                // that was actually prepared.
                prepared = true;
                ThrowOnError(WaveInAddBuffer(device, header, headerSize), Localization.StringTable.CachedString259());
                return Localization.StringTable.CachedString260() + format.samplesPerSecond + Localization.StringTable.CachedString261() + format.channels + Localization.StringTable.CachedString262();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                // Reset comes first because it returns the queued buffer, and a header still in
                // the queue cannot be unprepared. The device is closed only after the memory is
                // freed.
                if (device != IntPtr.Zero) WaveInReset(device);
                if (prepared) WaveInUnprepareHeader(device, header, headerSize);
                if (header != IntPtr.Zero) Marshal.FreeHGlobal(header);
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                if (device != IntPtr.Zero) WaveInClose(device);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHeader { public nint dataPointer; public uint bufferLength; public uint bytesRecorded; public nuint userData; public uint flags; public uint loops; public nint next; public nuint reserved; }

        [DllImport("libvosk", EntryPoint = "vosk_model_new", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint VoskModelNew(byte[] path);
        [DllImport("libvosk", EntryPoint = "vosk_model_free", CallingConvention = CallingConvention.Cdecl)]
        private static extern void VoskModelFree(nint model);
        [DllImport("libvosk", EntryPoint = "vosk_recognizer_new", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint VoskRecognizerNew(nint model, float sampleRate);
        [DllImport("libvosk", EntryPoint = "vosk_recognizer_free", CallingConvention = CallingConvention.Cdecl)]
        private static extern void VoskRecognizerFree(nint recognizer);
        [DllImport("libvosk", EntryPoint = "vosk_recognizer_accept_waveform", CallingConvention = CallingConvention.Cdecl)]
        private static extern int VoskAcceptWaveform(nint recognizer, byte[] data, int length);
        [DllImport("libvosk", EntryPoint = "vosk_recognizer_partial_result", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint VoskPartialResult(nint recognizer);
        [DllImport("libvosk", EntryPoint = "vosk_recognizer_result", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint VoskResult(nint recognizer);
        [DllImport("libvosk", EntryPoint = "vosk_recognizer_final_result", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint VoskFinalResult(nint recognizer);
        [DllImport("libvosk", EntryPoint = "vosk_set_log_level", CallingConvention = CallingConvention.Cdecl)]
        private static extern void VoskSetLogLevel(int level);

        /// <summary>
        /// Finds the length of the zero-terminated UTF-8 text returned by Vosk by scanning byte by
        /// byte, then copies and parses it as a JSON object. It returns the named field as text, or
        /// CachedString18 when the key is absent.
        /// </summary>
        private static string ReadJsonField(nint json, string key)
        {
            int length = 0;
            while (Marshal.ReadByte(json, length) != 0) length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(json, bytes, 0, length);
            Dictionary<string, object> fields = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes));
            return fields.ContainsKey(key) ? Convert.ToString(fields[key]) : Localization.StringTable.CachedString18();
        }

        /// <summary>
        /// With audio null, it records live from deviceId. Otherwise the bytes are passed as given,
        /// with sampleRate as their rate and no channel conversion, so they must already be 16-bit
        /// mono at that rate.
        /// </summary>
        internal static string Recognize(CancellationToken cancellation, Action<string, object[]> notify, byte[] audio = null, uint deviceId = uint.MaxValue, uint sampleRate = 16000)
        {
            IntPtr model = IntPtr.Zero;
            IntPtr recognizer = IntPtr.Zero;
            IntPtr device = IntPtr.Zero;
            List<IntPtr> headers = new List<IntPtr>();
            HashSet<IntPtr> preparedHeaders = new HashSet<IntPtr>();
            uint headerSize = (uint)Marshal.SizeOf(typeof(WaveHeader));
            try
            {
                // A negative level turns Vosk logging off.
                VoskSetLogLevel(-1);
                model = VoskModelNew(Encoding.UTF8.GetBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Localization.StringTable.CachedString263(), Localization.StringTable.CachedString264()) + Localization.StringTable.CachedString196()));
                if (model == IntPtr.Zero) throw new InvalidOperationException(Localization.StringTable.CachedString265());

                // In buffer mode only samplesPerSecond and channels are set, because that path
                // reads nothing else from format.
                WaveFormat format = audio == null ? OpenDevice(out device, deviceId, cancellation) : new WaveFormat { samplesPerSecond = sampleRate, channels = 1 };
                recognizer = VoskRecognizerNew(model, format.samplesPerSecond);
                if (recognizer == IntPtr.Zero) throw new InvalidOperationException(Localization.StringTable.CachedString266());
                cancellation.ThrowIfCancellationRequested();
                if (audio != null)
                {
                    // 3200-byte chunks are 100 ms at 16 kHz mono, and the last chunk may be
                    // shorter. The first non-empty completed utterance is returned at once; the
                    // final result is used only if none appears.
                    for (int offset = 0; offset < audio.Length; offset += 3200)
                    {
                        byte[] chunk = new byte[Math.Min(3200, audio.Length - offset)];
                        Array.Copy(audio, offset, chunk, 0, chunk.Length);
                        if (VoskAcceptWaveform(recognizer, chunk, chunk.Length) != 0)
                        {
                            string text = ReadJsonField(VoskResult(recognizer), Localization.StringTable.CachedString267());
                            if (text.Length > 0) return text;
                        }
                    }
                    return ReadJsonField(VoskFinalResult(recognizer), Localization.StringTable.CachedString267());
                }

                // Four 100 ms buffers are queued so the driver can keep filling some while a
                // finished one is being processed.
                uint bufferSize = format.averageBytesPerSecond / 10;
                for (int index = 0; index < 4; index++)
                {
                    // The header is added to headers right after allocation so the finally block
                    // frees it. It joins preparedHeaders only once prepare succeeds.
                    IntPtr header = Marshal.AllocHGlobal((int)headerSize);
                    headers.Add(header);
                    WaveHeader waveHeader = new WaveHeader { dataPointer = Marshal.AllocHGlobal((int)bufferSize), bufferLength = bufferSize };
                    Marshal.StructureToPtr(waveHeader, header, false);
                    ThrowOnError(WaveInPrepareHeader(device, header, headerSize), Localization.StringTable.CachedString258());
                    preparedHeaders.Add(header);
                    ThrowOnError(WaveInAddBuffer(device, header, headerSize), Localization.StringTable.CachedString259());
                }

                ThrowOnError(WaveInStart(device), Localization.StringTable.CachedString268());
                // notify runs on this thread; this first call passes true once capture has
                // started.
                notify(Localization.StringTable.CachedString269(), new object[] { true });
                // Live capture ends after 12 seconds of wall-clock time even without a result.
                DateTime deadline = DateTime.UtcNow.AddSeconds(12);
                string lastPartial = Localization.StringTable.CachedString18();
                while (DateTime.UtcNow < deadline)
                {
                    cancellation.ThrowIfCancellationRequested();
                    foreach (IntPtr header in headers)
                    {
                        WaveHeader waveHeader = (WaveHeader)Marshal.PtrToStructure(header, typeof(WaveHeader));
                        // The value 1 in flags marks a buffer that the driver has filled and
                        // returned.
                        if ((waveHeader.flags & 1) != 0)
                        {
                            byte[] samples = new byte[(int)waveHeader.bytesRecorded];
                            Marshal.Copy(waveHeader.dataPointer, samples, 0, samples.Length);
                            samples = ConvertToMono(samples, format.channels);
                            double sumOfSquares = 0;
                            for (int position = 0; position + 1 < samples.Length; position += 2)
                            {
                                double sample = BitConverter.ToInt16(samples, position) / 32768.0;
                                sumOfSquares += sample * sample;
                            }
                            // RMS level in the range 0..1 over the mono samples, with Math.Max
                            // avoiding a division by zero on an empty buffer. The second value is
                            // the level scaled by 12 and capped at 1; for example, 0.05 gives 0.6.
                            double level = Math.Sqrt(sumOfSquares / Math.Max(1, samples.Length / 2));
                            notify(Localization.StringTable.CachedString270(), new object[] { level, Math.Min(1d, level * 12d) });
                            if (VoskAcceptWaveform(recognizer, samples, samples.Length) != 0)
                            {
                                string text = ReadJsonField(VoskResult(recognizer), Localization.StringTable.CachedString267());
                                if (text.Length > 0) return text;
                            }
                            // Partial text is sent only when it changes, so repeated scans with
                            // the same partial stay silent.
                            string partial = ReadJsonField(VoskPartialResult(recognizer), Localization.StringTable.CachedString271());
                            if (partial != lastPartial)
                            {
                                lastPartial = partial;
                                notify(Localization.StringTable.CachedString272(), new object[] { partial });
                            }
                            // Requeuing the same header keeps four buffers in rotation; it is
                            // still prepared, so no new prepare is needed.
                            ThrowOnError(WaveInAddBuffer(device, header, headerSize), Localization.StringTable.CachedString273());
                        }
                    }
                    // Waits 25 ms between scans, but returns early when cancellation is signalled
                    // so the next check throws promptly.
                    cancellation.WaitHandle.WaitOne(25);
                }

                // On timeout the recognizer's final result is returned, and it may be empty.
                return ReadJsonField(VoskFinalResult(recognizer), Localization.StringTable.CachedString267());
            }
            finally
            {
                // Cleanup reverses setup. Reset returns every queued buffer, prepared headers are
                // unprepared, each data block and header is freed, and then the device, recognizer
                // and model are released.
                if (device != IntPtr.Zero) WaveInReset(device);
                foreach (IntPtr header in headers)
                {
                    if (preparedHeaders.Contains(header)) WaveInUnprepareHeader(device, header, headerSize);
                    WaveHeader waveHeader = (WaveHeader)Marshal.PtrToStructure(header, typeof(WaveHeader));
                    Marshal.FreeHGlobal(waveHeader.dataPointer);
                    Marshal.FreeHGlobal(header);
                }
                if (device != IntPtr.Zero) WaveInClose(device);
                if (recognizer != IntPtr.Zero) VoskRecognizerFree(recognizer);
                if (model != IntPtr.Zero) VoskModelFree(model);
            }
        }
    }
}
