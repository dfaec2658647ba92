using System;
using System.IO;
using PortalPeek.Example;
using UnityEngine;
using Xunit;

// The engine stand-in, the plug-in's settings and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PortalPeek.Tests
{
    // A game folder with quick capture settings, the plug-in loaded into it by the host, and
    // what was printed meanwhile.
    internal sealed class Game : IDisposable
    {
        /// <summary>
        /// Short settle and clip times, so captures finish in a few game seconds. A test's own
        /// settings are appended after these.
        /// </summary>
        private const string QuickCaptures = "[2 - Quality]\nPreset = Low\n[3 - Animation]\nClipSeconds = 1\nFramesPerSecond = 4\n"
            + "[5 - Capture]\nSettleSeconds = 1\n";

        private readonly StringWriter m_out = new StringWriter();
        private readonly TextWriter m_console = System.Console.Out;

        /// <summary>
        /// Each game gets a fresh folder, so games never see each other's files.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "portalpeek-" + Guid.NewGuid().ToString("N"));
        public readonly Host Host;

        public Game(string settings = "", bool headless = false)
        {
            string config = Path.Combine(Dir, "BepInEx", "config");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, PortalPeekPlugin.Guid + ".cfg"), QuickCaptures + settings);
            // The console is swapped before the host starts, so the plug-in's load message is
            // caught too.
            System.Console.SetOut(TextWriter.Synchronized(m_out));
            Host = new Host(Dir, headless);
        }

        public string Output => m_out.ToString();

        public void Run(params string[] lines)
        {
            foreach (string line in lines)
            {
                Host.Run(line);
            }
        }

        public string Folder(string world) => Path.Combine(Dir, "saves", "portalpeek", world);

        public string KeyOf(string portal) => PortalKey.For(Host.Portal(portal).GetComponent<ZNetView>().GetZDO());

        // Steps frames until the condition holds.
        public static void Until(Func<bool> done, float seconds = 30f)
        {
            // This is game time, moved only by Engine.Frame, so the limit counts game seconds. The
            // condition is checked first, so one that already holds steps no frame.
            float end = Time.time + seconds;
            while (!done())
            {
                Assert.True(Time.time < end, "timed out");
                Engine.Frame();
            }
        }

        /// <summary>
        /// Output keeps everything printed since the game began, so text printed earlier satisfies
        /// this at once.
        /// </summary>
        public void UntilPrinted(string text) => Until(() => Output.Contains(text));

        /// <summary>A small snapshot of blank images, as a capture hands it to the library.</summary>
        public static Snapshot Snap(string key, long version, int faceSize = 16, int frames = 8)
        {
            Snapshot s = new Snapshot
            {
                Key = key, Version = version, Origin = new Vector3(0f, 1.7f, 0.05f), FaceSize = faceSize, DepthRes = 2,
                Fps = 4f, MaxDepth = 400f, Depth = new float[5 * 9], Frames = new byte[frames][], FrameTimes = new float[frames],
            };
            Array.Fill(s.Depth, 10f);
            // ImageBytes follows from the sizes set above, so the buffers are made after the
            // initializer.
            s.Sides = new byte[s.ImageBytes];
            for (int i = 0; i < frames; i++)
            {
                s.Frames[i] = new byte[s.ImageBytes];
                // The times match Fps 4: 0, 0.25, ... 1.75 s for eight frames.
                s.FrameTimes[i] = i * 0.25f;
            }
            return s;
        }

        public void Dispose()
        {
            Host.Quit();
            System.Console.SetOut(m_console);
            // A folder still in use is left behind rather than failing the test.
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
