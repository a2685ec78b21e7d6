/*
 * Static helpers for reading and writing whole text files, and for fitting a size inside a maximum
 * box while keeping its proportions.
 */
using System.IO;

namespace RenroRex.Utils
{
    public class File
    {
        /// <summary>
        /// A missing file gives "" instead of an exception.
        /// </summary>
        public static string Read(string filename)
        {
            if (!System.IO.File.Exists(filename))
                return "";

            TextReader tr = new StreamReader(filename);
            string output = tr.ReadToEnd();
            tr.Close();

            return output;
        }

        public static int Write(string filename, string content)
        {
            return Write(filename, content, true);
        }

        /// <summary>
        /// Writes content followed by a line break, appending by default; returns 0 on success, or
        /// -1 if any exception occurs.
        /// </summary>
        public static int Write(string filename, string content, bool append)
        {
            try
            {
                using (TextWriter logWriter = new StreamWriter(filename, append))
                {
                    logWriter.WriteLine(content);
                    logWriter.Flush();
                    logWriter.Close();
                }
            }
            catch
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Scales to fit the max box while keeping comprimento/altura, and scales up as well as
        /// down. Example: altura 200 and comprimento 400 into a 100 by 100 box give maxRatio 1,
        /// below originalRatio 2, so ratio = 100 / 400 = 0.25, which yields altura 50 and
        /// comprimento 100.
        /// </summary>
        public static void restringirTamanhoImagem(double alturaOriginal, double comprimentoOriginal, double alturaMax, double comprimentoMax, out double alturaCalc, out double comprimentoCalc)
        {
            double ratio;
            double maxRatio = comprimentoMax / alturaMax;
            double originalRatio = comprimentoOriginal / alturaOriginal;

            if (maxRatio == originalRatio)
            {
                alturaCalc = alturaMax;
                comprimentoCalc = comprimentoMax;
            }
            else if (maxRatio > originalRatio)
            {
                ratio = alturaMax / alturaOriginal;

                alturaCalc = alturaMax;
                comprimentoCalc = comprimentoOriginal * ratio;
            }
            else
            {
                ratio = comprimentoMax / comprimentoOriginal;

                alturaCalc = alturaOriginal * ratio;
                comprimentoCalc = comprimentoMax;
            }
        }
    }
}
