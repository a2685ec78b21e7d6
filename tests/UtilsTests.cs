/*
 * Checks three helpers: ReplaceCI swaps every case-insensitive match for literal text, LogEvent
 * appends a dated line to the file named by the LogFile app setting, and Encrypt turns text into
 * Base64 that is repeatable for one key and differs between keys. The assembly attribute makes
 * every test in the assembly run one at a time.
 */
using System;
using System.Configuration;
using RenroRex.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void ReplaceCIReplacesEveryCaseAndTakesTheReplacementLiterally()
        {
            Assert.Equal("select NVL(a,$1) x, NVL(b,$1) y", Data.ReplaceCI("select isnull(a,$1) x, IsNull(b,$1) y", "ISNULL", "NVL"));
            // In a regex replacement "$0" would insert the whole match, so getting "$0" back twice
            // shows the replacement text is not read as a substitution pattern.
            Assert.Equal("a $0 b $0 c", Data.ReplaceCI("a As b aS c", "as", "$0"));
        }

        [Fact]
        public void LogEventAppendsADatedLineToTheConfiguredFile()
        {
            string log = ConfigurationManager.AppSettings["LogFile"];
            string marker = Guid.NewGuid().ToString();

            Event.LogEvent(marker);

            // The fresh GUID marks this call's line, so older entries in the shared log cannot
            // match.
            string line = Array.Find(System.IO.File.ReadAllLines(log), l => l.EndsWith(" " + marker));
            Assert.NotNull(line);
            // The line must begin with today's yyyy-MM-dd date, which takes exactly ten
            // characters.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), line.Substring(0, 10));
        }

        [Fact]
        public void EncryptGivesBase64ThatDependsOnTheKey()
        {
            string text = "FicheiroAssinado_7.pdf";
            string first = Cryptography.Encrypt("key one", text);

            Assert.NotEqual(text, first);
            Assert.NotEmpty(Convert.FromBase64String(first));
            // Encrypting the same text with the same key twice must give the same Base64.
            Assert.Equal(first, Cryptography.Encrypt("key one", text));
            Assert.NotEqual(first, Cryptography.Encrypt("key two", text));
        }
    }
}
