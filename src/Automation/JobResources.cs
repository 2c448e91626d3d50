using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using OpenCvSharp;
using Size = System.Drawing.Size;

namespace Automation
{
    /// <summary>
    /// Reads the jobs' data files and template images, shipped beside the exe under Content.
    /// Regions.json holds, per resolution ("1920x1080"), named regions as [x, y, width, height] and
    /// named sizes as [width, height] and named point lists as [[x, y], ...]. Templates/&lt;resolution&gt;/&lt;name&gt;.png are the
    /// templates drawn for that resolution.
    /// </summary>
    internal static class JobResources
    {
        private static readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content");

        internal static Rect GetCvRect(GameWindow window, string name)
        {
            JArray values = Read(window, name);
            return new Rect((int)values[0], (int)values[1], (int)values[2], (int)values[3]);
        }

        internal static Size GetSize(GameWindow window, string name)
        {
            JArray values = Read(window, name);
            return new Size((int)values[0], (int)values[1]);
        }

        /// <summary>
        /// Named points, stored as a list of [x, y].
        /// </summary>
        internal static System.Drawing.Point[] GetPoints(GameWindow window, string name)
        {
            return Read(window, name).Select(point => new System.Drawing.Point((int)point[0], (int)point[1])).ToArray();
        }

        /// <summary>
        /// Loads a template as BGR. A missing or unreadable file throws, naming the path.
        /// </summary>
        internal static Mat GetJobMat(Size resolution, string name)
        {
            string path = Path.Combine(Root, "Templates", resolution.Width + "x" + resolution.Height, name + ".png");
            Mat mat = Cv2.ImRead(path, ImreadModes.Color);
            if (mat.Empty())
            {
                mat.Dispose();
                throw new FileNotFoundException("Template image missing: " + path, path);
            }
            return mat;
        }

        /// <summary>
        /// The array stored under the key in Data/&lt;file&gt;.json.
        /// </summary>
        internal static JArray GetJobArray(string file, string key)
        {
            return (JArray)JObject.Parse(File.ReadAllText(Path.Combine(Root, "Data", file + ".json")))[key];
        }

        private static JArray Read(GameWindow window, string name)
        {
            string resolution = window.Width + "x" + window.Height;
            JArray values = JObject.Parse(File.ReadAllText(Path.Combine(Root, "Data", "Regions.json")))[resolution]?[name] as JArray;
            if (values == null)
            {
                throw new InvalidOperationException("Regions.json has no " + name + " for " + resolution + ".");
            }
            return values;
        }
    }
}
