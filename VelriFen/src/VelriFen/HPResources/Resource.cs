/*
 * Holds a name and a version as a plain pair; the constructor sets both, and the two properties
 * can read or replace either one later.
 */
using System;
using System.Resources;
using VelriFen.Utilities;

namespace VelriFen.HPResources
{
    internal class Resource
    {
        string name;
        Version version;

        public Resource(string n, Version ver) { Name = n; Version = ver; }
        public string Name
        {
            set { name = value; }
            get { return name; }
        }
        public Version Version
        {
            set { version = value; }
            get { return version; }
        }
    }
}
