/*
 * Parses a type or method path such as "A.B.C.Fn(x, y),Lib" into a namespace, a final name, a
 * parameter list and an assembly name, then resolves a Type from those parts through
 * IXTEZO.ComUtls. The constructor does all the parsing, and GetTypes assembles the name to look
 * up, either with or without the final segment.
 */
using System;
using System.Collections.Generic;

namespace NVEngine.Tools
{
    public class Types
    {
        public string Namespace
        {
            get
            {
                return _Namespace;
               
            }
            set { _Namespace = value; }
        }
        public string DllName
        {
            get { return _DllName; }
            set { _DllName = value; }
        }
        public string FnName
        {
            get { return _FnName; }
            set { _FnName = value; }
        }
        /// <summary>
        /// Created on first read, so the constructor can add to it and callers never see null.
        /// </summary>
        public List<string> Parameters
        {
            get
            {
                if (_Parameters == null)
                {
                    _Parameters = new List<string>();
                }
                return _Parameters;
            }
            set { _Parameters = value; }
        }
        public bool IsMethod
        {
            get { return _IsMethod; }
            set { _IsMethod = value; }
        }

        private string _Namespace;

        private string _DllName = string.Empty;

        private string _FnName;

        private List<string> _Parameters;

        private bool _IsMethod;

        /// <summary>
        /// For example, "A.B.C.Fn(x, y),Lib" gives Parameters ["x", "y"] and IsMethod true, then
        /// Namespace "A.B.C", FnName "Fn" and DllName "Lib".
        /// </summary>
        public Types(string path)
        {
            // An opening parenthesis at index 0 does not count. "Fn()" still sets IsMethod, but
            // with zero parameters.
            if (path.IndexOf('(') > 0 && path.IndexOf(')') > 0)
            {
                int start = path.IndexOf('(');
                string argv = path.Substring(start, path.IndexOf(')') - start + 1);
                // Every occurrence of the parenthesised text is removed, leaving "A.B.C.Fn,Lib"
                // for the split below.
                path = path.Replace(argv, string.Empty);
                argv = argv.Replace('(', ' ').Replace(')', ' ');
                string[] inparams = argv.Split(',');
                foreach (string paramName in inparams)
                {
                    string p = paramName.Trim();
                    if (!string.IsNullOrEmpty(p))
                    {
                        this.Parameters.Add(p);
                    }
                }
                _IsMethod = true;
            }
            // A name with no dot gets an empty Namespace and becomes FnName whole.
            string[] args = path.Split(',');
            Namespace = args[0];
            int endIndex = Namespace.LastIndexOf('.');
            if (endIndex > 0)
            {
                Namespace = Namespace.Substring(0, Namespace.LastIndexOf('.')).Trim('.');
                FnName = args[0].Replace(Namespace, string.Empty).Trim('.');
            }
            else
            {
                Namespace = string.Empty;
                FnName = args[0];
            }

            // The assembly is taken only when exactly one comma remains, so any extra
            // comma-separated parts drop the assembly name.
            if (args.Length == 2)
            {
                DllName = args[1];
            }
        }

        /// <summary>
        /// With isClass false it looks up Namespace alone, for example "A.B.C,Lib". With true it
        /// looks up Namespace plus FnName, for example "A.B.C.Fn,Lib".
        /// </summary>
        public Type GetTypes(bool isClass)
        {
            string typeName = string.Empty;
            if (isClass)
            {
                // The combined name is written back into Namespace, so a later GetTypes(true) on
                // the same instance appends FnName a second time.
                _Namespace = (string.IsNullOrEmpty(_Namespace) ? "" : _Namespace + ".") + _FnName;
                typeName = _Namespace + (string.IsNullOrEmpty(_DllName) ? string.Empty : "," + _DllName);
            }
            else
            {
                typeName = _Namespace  + (string.IsNullOrEmpty(_DllName) ? string.Empty : "," + _DllName);
            }

            return FindTypeInCurrentDomain(typeName);
        }

        public static Type FindTypeInCurrentDomain(string typeName)
        {
            return IXTEZO.ComUtls.FindTypeInCurrentDomain(typeName);
        }

    }
}
