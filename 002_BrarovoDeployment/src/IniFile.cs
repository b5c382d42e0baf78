using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Brarovo.Deployment
{
    /// <summary>
    /// .INI-files handling neatly
    /// </summary>
    internal class IniFile
    {
        /// <summary>
        /// Spliter for sections in INI file
        /// </summary>
        private const char SectionSplitter = '\0';

        #region Code Access

        /// <summary>
        /// Reads the value of key from the specified section of the INI-file
        /// </summary>
        [DllImport("kernel32", SetLastError = false)]
        private static extern int GetPrivateProfileString(string section, string key, string def, IntPtr retVal, int size, string filePath);

        #endregion

        #region Properties

        /// <summary>
        /// Full path to INI-file
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Sections collection
        /// </summary>
        public SectionsCollection Sections
        {
            get { return sectionsCollection; }
        }

        /// <summary>
        /// Sections collection
        /// </summary>
        private readonly SectionsCollection sectionsCollection = new SectionsCollection();

        #endregion

        #region Construction

        /// <summary>
        /// Private so that callers go through Open, which checks the file exists, or Create, which
        /// loads nothing. The newFile flag only decides whether the file is read into memory at
        /// construction.
        /// </summary>
        private IniFile(string fileName, bool newFile)
        {
            FileName = fileName;
            if (!newFile)
                ReadAllIniFileData();
        }

        /// <summary>
        /// Opens an existing INI-file
        /// </summary>
        public static IniFile Open(string fileName)
        {
            // Checked up front because GetPrivateProfileString quietly returns the default for a
            // missing file, and GetFileSize would throw a less specific error later.
            if (!System.IO.File.Exists(fileName))
                throw new System.IO.FileNotFoundException("File does not exist.", fileName);

            return new IniFile(fileName, false);
        }

        /// <summary>
        /// Create new INI-file
        /// </summary>
        public static IniFile Create(string fileName)
        {
            return new IniFile(fileName, true);
        }

        #endregion

        #region Save Method

        public void Save()
        {
        }

        #endregion

        #region Reading INI-file to memory

        /// <summary>
        /// Reading all INI-file data
        /// </summary>
        private void ReadAllIniFileData()
        {
            // Every section and key is read into memory once, here; later changes to the file on
            // disk are not seen by this instance.
            foreach (string section in ReadAllSections())
            {
                // SectionsCollection.Add throws on a duplicate name, so two sections with the same
                // name in the file make the read fail with ArgumentException.
                Section newSection = Sections.Add(section);
                foreach (string key in ReadAllKeysBySection(newSection.Name))
                {
                    string value = GetValueBySectionAndKey(newSection.Name, key);
                    // Section.Add also throws on a repeated key within one section.
                    newSection.Add(key, value);
                }
            }
        }

        /// <summary>
        /// Reading value by specified section and key
        /// </summary>
        private string GetValueBySectionAndKey(string section, string key)
        {
            // The buffer is sized to the whole file length, which is enough for any single value
            // or name list the file can produce. An empty file gives a zero-byte buffer, so the
            // call returns 0 and every result stays empty.
            int fileSize = (int)GetFileSize(FileName);

            IntPtr pReturnedString = IntPtr.Zero;
            string returnValue = string.Empty;
            try
            {
                pReturnedString = Marshal.AllocCoTaskMem(fileSize);

                // With a null default, a missing key yields 0 characters, and the value is then
                // left as string.Empty, so a missing key and an empty value look the same.
                int size = GetPrivateProfileString(section, key, null, pReturnedString, fileSize, FileName);
                if (size > 0)
                    returnValue = Marshal.PtrToStringAnsi(pReturnedString, size);
            }
            finally
            {
                if (pReturnedString != IntPtr.Zero) Marshal.FreeCoTaskMem(pReturnedString);
            }
            return returnValue;
        }

        /// <summary>
        /// Returns all section-names from INi-file
        /// </summary>
        private IEnumerable<string> ReadAllSections()
        {
            // When both section and key are null, the API fills the buffer with all section names,
            // each ending in a null character, plus one extra null at the end.
            int fileSize = (int)GetFileSize(FileName);

            string sectionStrings = string.Empty;
            IntPtr pReturnedString = Marshal.AllocCoTaskMem(fileSize);
            try
            {
                int size = GetPrivateProfileString(null, null, null, pReturnedString, fileSize, FileName);
                if (size > 0)
                    sectionStrings = Marshal.PtrToStringAnsi(pReturnedString, size - 1);
            }
            finally
            {
                if (pReturnedString != IntPtr.Zero) Marshal.FreeCoTaskMem(pReturnedString);
            }
            // A file with no sections leaves the string empty, and Split then returns no names.
            return sectionStrings.Split(new[] { SectionSplitter }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Returns all keys in selected section
        /// </summary>
        private IEnumerable<string> ReadAllKeysBySection(string section)
        {
            int fileSize = (int)GetFileSize(FileName);

            string keyStrings = string.Empty;
            IntPtr pReturnedString = Marshal.AllocCoTaskMem(fileSize);
            try
            {
                // A null key asks for every key name in the section, in the same null-separated
                // form as the section list.
                int size = GetPrivateProfileString(section, null, null, pReturnedString, fileSize, FileName);
                if (size > 0)
                    keyStrings = Marshal.PtrToStringAnsi(pReturnedString, size - 1);
            }
            finally
            {
                if (pReturnedString != IntPtr.Zero) Marshal.FreeCoTaskMem(pReturnedString);
            }
            // Like the section list, an empty section yields no key names.
            return keyStrings.Split(new[] { SectionSplitter }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Returns size of file by fileName
        /// </summary>
        private static long GetFileSize(string fileName)
        {
            // Throws FileNotFoundException if the file is gone. The cast to int at the callers
            // assumes the file is under 2 GB.
            return new System.IO.FileInfo(fileName).Length;
        }

        #endregion

        #region Nested types

        /// <summary>
        ///A Section that has similar properies as a Dictionary
        /// </summary>
        public class Section : IDictionary<string, string>
        {
            public string Name { get; private set; }

            /// <summary>
            /// Instantiate a new Section
            /// </summary>
            public Section(string name)
            {
                Name = name;
            }

            /// <summary>
            /// Internal Dictionary
            /// </summary>
            private Dictionary<string, string> KeysValues
            {
                get { return keysValues; }
            }

            /// <summary>
            /// Internal Dictionary
            /// </summary>
            private readonly Dictionary<string, string> keysValues = new Dictionary<string, string>();

            /// <summary>
            /// Number of key-value pairs, required by ICollection
            /// </summary>
            public int Count
            {
                get { return KeysValues.Count; }
            }

            /// <summary>
            /// Read-only, required by ICollection
            /// </summary>
            public bool IsReadOnly
            {
                get { return false; }
            }

            /// <summary>
            /// Returns true if the opened .INI file already contains key, required by IDictionary
            /// </summary>
            public bool ContainsKey(string key)
            {
                return KeysValues.ContainsKey(key);
            }

            /// <summary>
            /// Writes a string to key, required by IDictionary
            /// </summary>
            public void Add(string key, string value)
            {
                // Throws on a duplicate key. Use the indexer to overwrite.
                KeysValues.Add(key, value);
            }

            /// <summary>
            /// Removes key, required by IDictionary
            /// </summary>
            public bool Remove(string key)
            {
                return KeysValues.Remove(key);
            }

            /// <summary>
            /// Will retrieve the value of the given Key
            /// </summary>
            public bool TryGetValue(string key, out string value)
            {
                return KeysValues.TryGetValue(key, out value);
            }

            /// <summary>
            /// Will get and set the value of the given Key
            /// </summary>
            public string this[string key]
            {
                get
                {
                    // Throws KeyNotFoundException for a missing key. Use TryGetValue when absence
                    // is expected.
                    return KeysValues[key];
                }
                set
                {
                    KeysValues[key] = value;
                }
            }

            /// <summary>
            /// Gives a IICollection of keys, required by IDictionary
            /// </summary>
            public ICollection<string> Keys
            {
                get { return KeysValues.Keys; }
            }

            /// <summary>
            /// Gives a IICollection of values required by IDictionary
            /// </summary>
            public ICollection<string> Values
            {
                get { return KeysValues.Values; }
            }

            /// <summary>
            /// GetEnumerator() required by IEnumerator
            /// </summary>
            public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
            {
                return KeysValues.GetEnumerator();
            }

            /// <summary>
            /// GetEnumerator() required by IEnumerator
            /// </summary>
            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            /// <summary>
            /// Add the given KeyValuPair to the Dictionary, required by ICollection
            /// </summary>
            void ICollection<KeyValuePair<string, string>>.Add(KeyValuePair<string, string> item)
            {
                KeysValues.Add(item.Key, item.Value);
            }

            /// <summary>
            /// Clears the Dictionary, required by ICollection
            /// </summary>
            public void Clear()
            {
                KeysValues.Clear();
            }

            /// <summary>
            /// Checks to see if the given item is already in this Dictionary required by ICollection
            /// </summary>
            bool ICollection<KeyValuePair<string, string>>.Contains(KeyValuePair<string, string> item)
            {
                return ((ICollection<KeyValuePair<string, string>>)KeysValues).Contains(item);
            }

            /// <summary>
            /// Copies the items of this to CopyTo
            /// </summary>
            void ICollection<KeyValuePair<string, string>>.CopyTo(KeyValuePair<string, string>[] array, int arrayIndex)
            {
                ((ICollection<KeyValuePair<string, string>>)KeysValues).CopyTo(array, arrayIndex);
            }

            /// <summary>
            /// Removes the provided item from the Dictionary, required by ICollection
            /// </summary>
            bool ICollection<KeyValuePair<string, string>>.Remove(KeyValuePair<string, string> item)
            {
                return ((ICollection<KeyValuePair<string, string>>)KeysValues).Remove(item);
            }
        }

        /// <summary>
        /// A collection of sections
        /// </summary>
        public class SectionsCollection : ICollection<Section>
        {
            private Dictionary<string, Section> Sections
            {
                get { return sectionsDictionary; }
            }

            /// <summary>
            /// Read-only, required by ICollection
            /// </summary>
            public bool IsReadOnly
            {
                get { return false; }
            }

            private readonly Dictionary<string, Section> sectionsDictionary = new Dictionary<string, Section>();

            #region Constructors

            internal SectionsCollection()
            {
            }

            #endregion

            #region Interface imlementation

            /// <summary>
            /// Wil get and set the section with the given name
            /// </summary>
            public Section this[string name]
            {
                get
                {
                    return Sections[name];
                }
                set
                {
                    // The stored key is name, not value.Name, so the two can differ after this
                    // setter.
                    Sections[name] = value;
                }
            }

            /// <summary>
            /// Adds a section to the sections collection.
            /// </summary>
            public void Add(Section item)
            {
                // Throws on a null item or on a name already present.
                Sections.Add(item.Name, item);
            }

            /// <summary>
            /// Creates a new section with the provided name and adds it to the sections collection.
            /// </summary>
            public Section Add(string name)
            {
                Section section = new Section(name);
                // Throws ArgumentException when the name already exists, and ArgumentNullException
                // for null.
                Sections.Add(name, section);
                return section;
            }

            /// <summary>
            /// Clears the sections collection
            /// </summary>
            public void Clear()
            {
                Sections.Clear();
            }

            /// <summary>
            /// Checks to see if the sectionscollection already contains the given item
            /// </summary>
            public bool Contains(Section item)
            {
                return Contains(item.Name);
            }

            /// <summary>
            /// Checks to see if the sectionscollection already contains the given item
            /// </summary>
            public bool Contains(string name)
            {
                return Sections.ContainsKey(name);
            }

            /// <summary>
            /// Copys the content of the sectionscollection to an array
            /// </summary>
            public void CopyTo(Section[] array, int arrayIndex)
            {
                Sections.Values.CopyTo(array, arrayIndex);
            }

            /// <summary>
            /// Copys the names of the sections of the sectionscollection to an array
            /// </summary>
            public void CopyTo(string[] array, int arrayIndex)
            {
                Sections.Keys.CopyTo(array, arrayIndex);
            }

            /// <summary>
            /// Removes the given Item from teh sectionscollection
            /// </summary>
            public bool Remove(Section item)
            {
                return Remove(item.Name);
            }

            /// <summary>
            /// Removes a section with the given name from the sectionscollection
            /// </summary>
            /// <param name="name"></param>
            public bool Remove(string name)
            {
                return Sections.Remove(name);
            }

            /// <summary>
            /// Gets the total number of sections in memory
            /// </summary>
            public int Count
            {
                get { return Sections.Count; }
            }

            /// <summary>
            /// GetEnumerator() required by ICollection
            /// </summary>
            public IEnumerator<Section> GetEnumerator()
            {
                return Sections.Values.GetEnumerator();
            }

            /// <summary>
            /// GetEnumerator() required by ICollection
            /// </summary>
            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            #endregion
        }
        #endregion
    }
}
