/*
 * Keeps one air file per test process and rewrites it whenever a test writes or changes the air.
 * Write starts from the sample, gives its first adapter a new GUID and applies the caller's
 * change. Save writes the file, sets the environment variable and refreshes the library, and
 * Current lets a test edit what was last saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DCWlan.Tests
{
    /// <summary>
    /// Writes an air file from the sample stubs/air.xml with a fresh adapter GUID, so every test has
    /// adapters of its own, and points DCWLAN_AIR at it.
    /// </summary>
    static class TestAir
    {
        /// <summary>
        /// Created on the first Save and reused afterwards, so later saves overwrite the same file.
        /// </summary>
        public static string Path;
        static int saves;

        public static XDocument Sample()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the output directory until it reaches a folder that holds the sample.
            while (!File.Exists(System.IO.Path.Combine(dir, "stubs", "air.xml")))
                dir = System.IO.Path.GetDirectoryName(dir);
            return XDocument.Load(System.IO.Path.Combine(dir, "stubs", "air.xml"));
        }

        public static Guid Write(Action<XDocument> change = null)
        {
            XDocument air = Sample();
            Guid g = Guid.NewGuid();
            // Only the first adapter element gets the new GUID.
            air.Root.Element("adapter").SetAttributeValue("guid", g);
            if (change != null)
                change(air);
            Save(air);
            return g;
        }

        public static void Save(XDocument air)
        {
            if (Path == null)
            {
                string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dcwlan-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                Path = System.IO.Path.Combine(dir, "air.xml");
            }
            air.Save(Path);
            // Each save sets the write time one second further ahead than the previous save. The
            // time therefore changes even when two saves fall in the same clock tick.
            File.SetLastWriteTimeUtc(Path, DateTime.UtcNow.AddSeconds(++saves));
            Environment.SetEnvironmentVariable("DCWLAN_AIR", Path);
            // The variable is set before Refresh, so the refresh sees the current path.
            Native.Air.Refresh();
        }

        public static XDocument Current()
        {
            return XDocument.Load(Path);
        }
    }
}
