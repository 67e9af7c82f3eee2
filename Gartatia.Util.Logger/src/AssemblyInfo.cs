using System;
using System.Reflection;

namespace Gartatia.Util.Logger
{
    public class AssemblyInfo
    {
        public AssemblyInfo()
        {
        }

        public AssemblyInfo(Assembly assembly)
        {
            _Assembly = assembly;
        }

        private Assembly _Assembly;
        public Assembly Assembly
        {
            get
            {
                if (_Assembly == null)
                    _Assembly = Assembly.GetEntryAssembly();

                if (_Assembly == null)
                    _Assembly = Assembly.GetCallingAssembly();

                return _Assembly;
            }
        }


        private string _ProductName;
        public string ProductName
        {
            get
            {
                if (string.IsNullOrEmpty(_ProductName))
                {
                    _ProductName = GetAttribute<AssemblyProductAttribute>();
                }

                return _ProductName;
            }
            set { _ProductName = value; }
        }

        private string _CompanyName;
        public string CompanyName
        {
            get
            {
                if (string.IsNullOrEmpty(_CompanyName))
                {
                    _CompanyName = GetAttribute<AssemblyCompanyAttribute>();
                }

                return _CompanyName;
            }
            set { _CompanyName = value; }
        }

        private string _AssemblyVersion;
        public string AssemblyVersion
        {
            get
            {
                if (string.IsNullOrEmpty(_AssemblyVersion))
                {
                    // The compiler keeps AssemblyVersionAttribute as the assembly's version, not as an
                    // attribute, so the version is read from the assembly's name.
                    _AssemblyVersion = Assembly.GetName().Version.ToString();
                }

                return _AssemblyVersion;
            }
            set { _AssemblyVersion = value; }
        }

        private string _AssemblyFileVersion;
        public string AssemblyFileVersion
        {
            get
            {
                if (string.IsNullOrEmpty(_AssemblyFileVersion))
                {
                    _AssemblyFileVersion = GetAttribute<AssemblyFileVersionAttribute>();
                }

                return _AssemblyFileVersion;
            }
            set { _AssemblyFileVersion = value; }
        }

        private string GetAttribute<T>()
        {
            object[] obj = Assembly.GetCustomAttributes(typeof(T), true);
            if (obj != null && obj.Length > 0)
            {
                return GetAttribute((Attribute)obj[0]);
            }
            return string.Empty;
        }
        private string GetAttribute(Attribute attribute)
        {
            if (attribute == null)
                return string.Empty;
            else if (attribute is AssemblyProductAttribute)
            {
                AssemblyProductAttribute att = (AssemblyProductAttribute)attribute;
                return att.Product;
            }
            else if (attribute is AssemblyCompanyAttribute)
            {
                AssemblyCompanyAttribute att = (AssemblyCompanyAttribute)attribute;
                return att.Company;
            }
            else if (attribute is AssemblyVersionAttribute)
            {
                AssemblyVersionAttribute att = (AssemblyVersionAttribute)attribute;
                return att.Version;
            }
            else if (attribute is AssemblyFileVersionAttribute)
            {
                AssemblyFileVersionAttribute att = (AssemblyFileVersionAttribute)attribute;
                return att.Version;
            }
            return string.Empty;
        }
    }
}
