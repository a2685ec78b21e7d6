/*
 * Finds the control's class by looking, in the assembly that defines ICCRegister, for a type whose
 * ProgId attribute equals ProgId. The arguments then pick one of two paths. A single /register or
 * /unregister argument runs the matching static registration functions of that class and prints
 * the registry keys they leave. Six arguments create an instance and print its safety options and
 * what assinarGerados returns. Any other count prints the usage line and returns 2. The CLSID key
 * name built from the type's GUID is used both for the registration calls and for printing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using welvaRa;

namespace welvaRaHost
{
    /// <summary>
    /// Does the host's part for the welvaRa.Register control. With a PDF file and the other five
    /// values of assinarGerados, it creates the control by its ProgId as COM would, asks it whether
    /// it is safe for scripting and calls assinarGerados as the browser page does. With /register or
    /// /unregister, it does what regasm does with the control's registration functions.
    /// </summary>
    class Program
    {
        const string ProgId = "welvaRa.Register";

        static int Main(string[] args)
        {
            // When no type carries this ProgId, Find returns null and reading type.GUID on the
            // next line throws.
            Type type = Array.Find(typeof(ICCRegister).Assembly.GetTypes(), t => t.GetCustomAttribute<ProgIdAttribute>() != null && t.GetCustomAttribute<ProgIdAttribute>().Value == ProgId);
            // The key name is relative to HKEY_CLASSES_ROOT: Print opens it there, while the
            // registration functions are given the full path with the hive name in front.
            string clsid = @"CLSID\{" + type.GUID.ToString().ToUpper() + "}";

            if (args.Length == 1 && (args[0] == "/register" || args[0] == "/unregister"))
            {
                if (args[0] == "/register")
                {
                    // Creates the CLSID key and its InprocServer32 subkey before the registration
                    // function runs, so both exist when it is called; Close releases the handle at
                    // once.
                    Registry.ClassesRoot.CreateSubKey(clsid + @"\InprocServer32").Close();
                    // Call invokes every static method of the type marked with the attribute, each
                    // with the full key path as its only argument.
                    Call<ComRegisterFunctionAttribute>(type, @"HKEY_CLASSES_ROOT\" + clsid);
                }
                else
                    Call<ComUnregisterFunctionAttribute>(type, @"HKEY_CLASSES_ROOT\" + clsid);
                // Printing after either action shows the keys as they now stand; a key that
                // unregistering removed is printed as "none".
                Print(clsid);
                Print(ProgId);
                return 0;
            }
            // The six values are the PDF path followed by the five strings passed on, in order, as
            // the other arguments of assinarGerados.
            if (args.Length != 6)
            {
                Console.Error.WriteLine("usage: welvaRaHost.exe file.pdf nomeFx dirRaiz respostaID logErrors UpAssinatura | /register | /unregister");
                return 2;
            }

            // Creates the object through its public parameterless constructor, in this process,
            // rather than through COM activation.
            object control = Activator.CreateInstance(type);
            // The safety options are asked for the ICCRegister interface, named by its GUID; the
            // cast below throws InvalidCastException if the object does not implement
            // IObjectSafety.
            Guid iid = typeof(ICCRegister).GUID;
            int supported, enabled;
            ((IObjectSafety)control).GetInterfaceSafetyOptions(ref iid, out supported, out enabled);
            Console.WriteLine("IObjectSafety: supported " + (ObjectSafetyOptions)supported + "; enabled " + (ObjectSafetyOptions)enabled);

            // The whole file is read into memory and passed as Base64 text, since the first
            // argument of assinarGerados is a string.
            string ficheiro = Convert.ToBase64String(File.ReadAllBytes(args[0]));
            Console.WriteLine(((ICCRegister)control).assinarGerados(ficheiro, args[1], args[2], args[3], args[4], args[5]));
            return 0;
        }

        static void Call<TAttribute>(Type type, string key) where TAttribute : Attribute
        {
            // Both public and non-public static methods are searched; each marked method must take
            // exactly one string parameter, or Invoke throws.
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (method.GetCustomAttribute<TAttribute>() != null)
                    method.Invoke(null, new object[] { key });
            }
        }

        static void Print(string name)
        {
            // OpenSubKey returns null for a missing key, which is reported rather than printed.
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(name))
            {
                if (key == null)
                {
                    Console.WriteLine(@"HKEY_CLASSES_ROOT\" + name + ": none");
                    return;
                }
                Print(key);
            }
        }

        /// <summary>
        /// Walks the key depth first, printing its values before recursing into each subkey; the
        /// unnamed default value, whose name is "", is shown as "(default)".
        /// </summary>
        static void Print(RegistryKey key)
        {
            Console.WriteLine(key.Name);
            foreach (string value in key.GetValueNames())
                Console.WriteLine("    " + (value == "" ? "(default)" : value) + " = " + key.GetValue(value));
            foreach (string sub in key.GetSubKeyNames())
            {
                using (RegistryKey subKey = key.OpenSubKey(sub))
                    Print(subKey);
            }
        }
    }
}
