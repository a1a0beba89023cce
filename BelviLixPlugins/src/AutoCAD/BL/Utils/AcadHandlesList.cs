/*
 * Keeps an ordered list of distinct AutoCAD handle strings and converts between it and a
 * space-separated string. Add rejects blanks, "0", a single space and duplicates; the string
 * constructor and the list merge both go through it. The indexer setter and the list returned by
 * GetHandlesList write directly.
 */
using System.Collections.Generic;
using System.Text;

namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    public class AcadHandlesList : IEnumerable<string>
    {
        private List<string> mHandles = new List<string>();
        /// <summary>
        /// Returns the list of AutoCAD handles
        /// </summary>
        public IList<string> GetHandlesList()
        {
            // Returns the internal list itself, so changes made through it skip Add's checks.
            return mHandles;
        }

        public int Count { get { return mHandles.Count; } }

        public AcadHandlesList()
        { }

        public AcadHandlesList(string partHandles)
        {
            // Splitting on single spaces leaves empty tokens for repeated spaces, and Add drops
            // those along with "0" and duplicates. For example, "1A  0 2B 1A" yields 1A, 2B.
            foreach (string handle in partHandles.Split(' '))
            {
                if (IsRealAcadHandle(handle))
                    this.Add(handle);
            }
        }

        public string GetAcadHandlesString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string handle in mHandles)
            {
                // Non-real entries written by the indexer or the returned list are left out. The
                // output is read back unchanged by the string constructor.
                if (IsRealAcadHandle(handle))
                {
                    if (sb.Length > 0)
                        sb.Append(" ");

                    sb.Append(handle);
                }
            }

            return sb.ToString();
        }

        public bool Contains(string handle_str)
        {
            // This is a linear scan, so each Add costs time in proportion to the list length.
            return mHandles.Exists(delegate (string h) { return h == handle_str; });
        }

        public bool Add(string handle_str)
        {
            if (IsRealAcadHandle(handle_str) && !Contains(handle_str))
            {
                mHandles.Add(handle_str);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies handles through Add, so handles already in the list are skipped; returns true
        /// when anything was appended.
        /// </summary>
        public bool Add(AcadHandlesList handles_list)
        {
            int old_count = this.Count;
            foreach (string handle in handles_list.mHandles)
            {
                this.Add(handle);
            }

            return this.Count > old_count;
        }

        public static bool IsRealAcadHandle(string handle_str)
        {
            return !string.IsNullOrEmpty(handle_str) && handle_str != "0" && handle_str != " ";
        }

        public string this[int index]
        {
            get { return mHandles[index]; }

            // Assigns without the checks Add applies, so duplicates or blanks can enter here.
            set { mHandles[index] = value; }
        }

        public IEnumerator<string> GetEnumerator()
        {
            return mHandles.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
