using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The stand-in MIDI devices are one pair for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DordaRo.Tests
{
    internal static unsafe class TestSupport
    {
        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dordaro-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A format-0 MIDI file of 96 ticks a quarter note with one track of these events.</summary>
        internal static string WriteMidi(string folder, string name, params byte[] track)
        {
            var bytes = new List<byte> { 0x4D, 0x54, 0x68, 0x64, 0, 0, 0, 6, 0, 0, 0, 1, 0, 96, 0x4D, 0x54, 0x72, 0x6B };
            bytes.AddRange(Enumerable.Reverse(BitConverter.GetBytes(track.Length)));
            bytes.AddRange(track);
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, bytes.ToArray());
            return path;
        }

        /// <summary>Converts a song the way the Transfer button does.</summary>
        internal static string Convert(string path)
        {
            FenderMidiFile* converter = Module1.MidiFileInit((FenderMidiFile*)Module1.@new((uint)sizeof(FenderMidiFile)));
            fixed (char* source = path)
            {
                Module1.CopyFilePath((a.n*)((byte*)converter + 2), source);
            }
            char* output = Module1.MidiFileConvert(converter);
            string result = output == null ? null : new string(output);
            Module1.MidiFileDestroy(converter, 1);
            return result;
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int readlink(string path, byte[] target, int size);

        /// <summary>How many of the process's descriptors are open on files in the folder.</summary>
        internal static int OpenFileCount(string folder)
        {
            var target = new byte[4096];
            return Directory.GetFiles("/proc/self/fd").Count(fd =>
            {
                int length = readlink(fd, target, target.Length);
                return length > 0 && System.Text.Encoding.UTF8.GetString(target, 0, length).StartsWith(folder + "/");
            });
        }

        /// <summary>A transfer of the file through the stand-in ports, 32 MIDI-in buffers of 32 bytes.</summary>
        internal static X10FileTransfer* NewTransfer(string file, int timeOut = 50)
        {
            X10FileTransfer* transfer = Module1.TransferInit((X10FileTransfer*)Module1.@new((uint)sizeof(X10FileTransfer)));
            Module1.TransferSetInPort(transfer, 0);
            Module1.TransferSetOutPort(transfer, 0);
            Module1.TransferSetTimeout(transfer, timeOut);
            transfer->uiMidiInBlockSize = 32;
            transfer->uiMidiInNumberOfBuffers = 32;
            transfer->szFilePath = (char*)System.Runtime.InteropServices.Marshal.StringToHGlobalUni(file);
            return transfer;
        }

        internal static tX10State State(X10FileTransfer* transfer)
        {
            return (tX10State)transfer->uiCurrentX10State;
        }

        /// <summary>Steps the transfer until it ends: done, cancelled, error or timed out.</summary>
        internal static tX10State Run(X10FileTransfer* transfer)
        {
            for (int step = 0; step < 100000; step++)
            {
                tX10State state = State(transfer);
                if (state == tX10State.Done || state == tX10State.Cancelled || state == tX10State.Error || state == tX10State.TimedOut)
                {
                    return state;
                }
                Module1.TransferStep(transfer);
            }
            return State(transfer);
        }

        /// <summary>Steps the transfer until it reaches the state.</summary>
        internal static void RunTo(X10FileTransfer* transfer, tX10State wanted)
        {
            for (int step = 0; step < 1000 && State(transfer) != wanted; step++)
            {
                Module1.TransferStep(transfer);
            }
            Assert.Equal(wanted, State(transfer));
        }

        /// <summary>Puts bytes into the MIDI-in ring as if the device had sent them.</summary>
        internal static void Receive(params byte[] bytes)
        {
            Module1.aq = Module1.ar;
            foreach (byte b in bytes)
            {
                Module1.MidiInRing[Module1.ar] = b;
                Module1.ar = (Module1.ar + 1) % 2048;
            }
        }

        internal static void Free(X10FileTransfer* transfer)
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)transfer->szFilePath);
            Module1.TransferFree(transfer);
            Module1.delete(transfer);
        }

        internal static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);
        }

        internal static void Call(object target, string name, params object[] arguments)
        {
            target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, arguments);
        }

        /// <summary>
        /// Runs the action and closes each modal window that it opens once close says so (by default
        /// at once); gives back the windows' captions.
        /// </summary>
        internal static List<string> CloseDialogs(Action action, Func<Form, bool> close = null)
        {
            var captions = new List<string>();
            var timer = new Timer { Interval = 20 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    if (close == null || close(form))
                    {
                        captions.Add(form.Text);
                        form.Close();
                    }
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Dispose();
            }
            return captions;
        }

        /// <summary>The main window as the program starts it, with the ports saved in the settings file.</summary>
        internal static Form1 StartMainWindow(int inPort, int outPort)
        {
            string settings = Path.Combine(Path.GetDirectoryName(typeof(Form1).Assembly.Location), "MidiPorts.ini");
            File.WriteAllText(settings, "MIDIINPORT=" + inPort + "\nMIDIOUTPORT=" + outPort + "\n");
            var form = new Form1();
            form.Show();
            File.Delete(settings);
            return form;
        }
    }
}
