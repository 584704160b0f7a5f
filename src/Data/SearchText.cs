using System;
using System.Text;

namespace QuaneVo.Api.Data
{
    /// <summary>
    /// Boyer-Moore string searcher.
    /// </summary>
    public class SearchText
    {
        /// <summary>
        /// Pattern and text are both compared as UTF-8 bytes, so the match is exact and
        /// case-sensitive, with no culture-aware comparison.
        /// </summary>
        byte[] patternByte;
        /// <summary>
        /// One entry per possible byte value, so a text byte can index the table directly.
        /// </summary>
        int[] skip = new int[256];

        public SearchText(string pattern)
        {
            patternByte = Encoding.UTF8.GetBytes(pattern);
            InitializeSkipArray();
        }

        /// <summary>
        /// Search for an instance of pattern in text. Expects strings from DataTable.
        /// </summary>
        public bool Search(string text)
        {
            return Search(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Search for an instance of pattern in textByte.
        /// </summary>
        public bool Search(byte[] textByte)
        {
            // A pattern longer than the text can never match. An empty pattern passes this check
            // and then returns true at once, because j starts at -1.
            if (patternByte.Length > textByte.Length)
            {
                return false;
            }

            int i = patternByte.Length - 1;
            int j = patternByte.Length - 1;

            while (j >= 0)
            {
                if (textByte[i] != patternByte[j])
                {
                    // On a mismatch, the shift is the larger of the bad-character skip and the
                    // distance already matched. Example: pattern "abc" at j=2 with text byte 'a'
                    // gives max(1, 2) = 2.
                    i += Math.Max(patternByte.Length - j, skip[textByte[i]]);

                    if (i >= textByte.Length)
                    {
                        return false;
                    }

                    j = patternByte.Length - 1;
                }
                else
                {
                    i--;
                    j--;
                }
            }

            return true;
        }

        /// <summary>
        /// Initialize the skip pattern array to be the length of the given pattern.
        /// </summary>	
        private void InitializeSkipArray()
        {
            for (int i = 0; i < 256; i++)
            {
                skip[i] = patternByte.Length;
            }

            for (int i = 0; i < patternByte.Length; i++)
            {
                // Later occurrences overwrite earlier ones, so each byte keeps its distance from
                // the last occurrence. For "abca", 'a' maps to 0, 'b' to 2 and 'c' to 1; bytes not
                // in the pattern keep the full length.
                skip[patternByte[i]] = patternByte.Length - 1 - i;
            }
        }
    }
}
