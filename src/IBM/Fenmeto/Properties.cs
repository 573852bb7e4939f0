using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Resources;

namespace IBM.Fenmeto
{
	/// <summary>
	/// Gets properties from the fenmeto.properties file.
	/// </summary>
	class Properties
	{
		private StreamReader fileStream;
		private Dictionary<string, string> values;
		private WLMessages msg = WLMessages.getInstance();
		private static String HASH = "#";


		/// <summary>
		/// Constructs a new <code>Properties</code> object reading properties
		/// from the specified file.
		/// </summary>
		/// <param name="filename">the filename</param>
		internal Properties(String filename)
		{
			try
			{
				StreamResourceInfo val = Application.GetResourceStream(new Uri(filename, UriKind.Relative));

				values = new Dictionary<string, string>();

				// get a fileStream to the properties file
				if (val == null) {
					throw new FenmetoException(msg.getMessage("Properties.WLCLIENT_ERROR"));
				}

				using (fileStream = new StreamReader(val.Stream))
				{
					loadProperties();
				}

			} catch (Exception e) {
				throw new FenmetoException(msg.getMessage("Properties.WLCLIENT_ERROR"), e);
			}
		}


		/// <summary>
		/// Retrieves the value of a property.
		/// </summary>
		/// <param name="propertyName">the property name</param>
		/// <returns>the property value</returns>
		internal string get(string propertyName)
		{
			try
			{
				// Checking ContainsKey first means a missing property gives null and the catch is
				// not reached.
				if(values.ContainsKey(propertyName))
				{
					return values[propertyName];
				}
				else
				{
					//Key not found
					return null;
				}
			}
			catch (KeyNotFoundException)
			{
				//Key not found
				return null;
			}
		}

		private void loadProperties()
		{
			try {
			string line = "";
			while ((line = fileStream.ReadLine()) != null) {

   				 // ignore comments
				if(!line.StartsWith(HASH))
				{
					// take key and value (separated by '=')
					string[] keyValue = line.Split(new char [] {'='},2);

					// ignore lines which are invalid
					if (keyValue.Length >= 2) {

						keyValue[0] = keyValue[0].Trim();
						keyValue[1] = keyValue[1].Trim();

						// add key and value to properties storage
						values.Add(keyValue[0], keyValue[1]);
					}
				}
			}

			} catch (Exception e) {
				throw new FenmetoException(msg.getMessage("Properties.WLCLIENT_PARSE_ERROR"), e);
			}
		}

	}
}
