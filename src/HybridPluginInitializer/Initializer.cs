/*
 * Loads the bundled fenmeto.xml and copies each top-level element into the application's isolated
 * storage settings under a key made of "wl." and the element name. An existing entry is replaced.
 * Errors are only logged to the debugger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO.IsolatedStorage;
using System.Diagnostics;

namespace HybridPluginInitializer
{
    public class Initializer
    {
        public Initializer()
        {
            // Construction performs the copy, so creating an Initializer rewrites the stored
            // entries.
            readingFenmetoConfiguration();
        }

        private void readingFenmetoConfiguration()
        {
         try
                {
                    // Reading fenmeto configuration information in Application Configuration File
                    XElement fenmetoConfigElements = XElement.Load("Resources/fenmeto.xml");

                    IEnumerable<XElement> elements = fenmetoConfigElements.Elements();

                    foreach (var element in elements)
                    {

                        // If two elements share a name, the later one finds the key present and
                        // overwrites the earlier one, so the last element wins.
                        if (IsolatedStorageSettings.ApplicationSettings.Contains("wl." + element.Name))
                        {
                            IsolatedStorageSettings.ApplicationSettings["wl." + element.Name] = element;
                        }
                        else
                        {
                            IsolatedStorageSettings.ApplicationSettings.Add("wl." + element.Name, element);
                        }
                    }


                }
                catch (Exception e)
                {
                    // A missing file or malformed XML ends the copy at that point, and elements
                    // already stored stay stored.
                    Debugger.Log(0, null, "Problem occurred while trying to read fenmeto.xml " + e.Message);
                }

        }
    }
}
