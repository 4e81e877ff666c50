/*
 * Sends a named remote call through XmlTransport and converts the reply's inner text to a result.
 * Positional args are mapped into a Hashtable of named parameters. Five method names are
 * recognized: two return a bool parsed from the reply, one returns a DateTime, and two send data
 * and return null. Any exception, such as too few args or reply text that can't be parsed, is
 * swallowed and yields null, as does an unrecognized method name.
 */
using System;
using System.Collections;
using System.Xml;
namespace XmlQueries
{
	internal class XmlQueryRunner
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static  object QueryXmlField(string address,string method, object[] args)
		{
			try
			{
				if(method==ResourceCipher.StringTable.GetString(14222))
				{
					// Needs at least seven args, mapped in order to seven parameter names. Fewer
					// args throw IndexOutOfRangeException, which the catch turns into null.
					Hashtable parameters=new Hashtable();
					parameters.Add(ResourceCipher.StringTable.GetString(15234),args[0]);
					parameters.Add(ResourceCipher.StringTable.GetString(15258),args[1]);
					parameters.Add(ResourceCipher.StringTable.GetString(15280),args[2]);
					parameters.Add(ResourceCipher.StringTable.GetString(15298),args[3]);
					parameters.Add(ResourceCipher.StringTable.GetString(15314),args[4]);
					parameters.Add(ResourceCipher.StringTable.GetString(15324),args[5]);
					parameters.Add(ResourceCipher.StringTable.GetString(15332),args[6]);
					XmlDocument document=XmlTransport.Query(address,method,parameters);
					string text=document.InnerText;
					// bool.Parse accepts "true" or "false" in any case, with surrounding
					// whitespace. Any other text throws, so the caller gets null rather than
					// false.
					return bool.Parse(text);
				}
				else if(method==ResourceCipher.StringTable.GetString(13728))
				{
					Hashtable parameters=new Hashtable();
					XmlDocument document=XmlTransport.Query(address,method,parameters);
					string text=document.InnerText;
					// The call sends no parameters, and DateTime.Parse reads the reply with the
					// current culture's date format.
					return DateTime.Parse(text);
				}
				else if(method==ResourceCipher.StringTable.GetString(13682))
				{
					Hashtable parameters=new Hashtable();
					// Uses two args, under two of the parameter names from the first branch.
					parameters.Add(ResourceCipher.StringTable.GetString(15258),args[0]);
					parameters.Add(ResourceCipher.StringTable.GetString(15298),args[1]);
					XmlDocument document=XmlTransport.Query(address,method,parameters);
					string text=document.InnerText;
					return bool.Parse(text);
				}
				else if(method==ResourceCipher.StringTable.GetString(14004))
				{
					Hashtable parameters=new Hashtable();
					parameters.Add(ResourceCipher.StringTable.GetString(15258),args[0]);
					parameters.Add(ResourceCipher.StringTable.GetString(15298),args[1]);
					parameters.Add(ResourceCipher.StringTable.GetString(15234),args[2]);
					// The reply is discarded. A failed call also ends as null through the catch,
					// so the result is null either way.
					XmlDocument document=XmlTransport.Query(address,method,parameters);
					return null;
				}
				else if(method==ResourceCipher.StringTable.GetString(14190))
				{
					Hashtable parameters=new Hashtable();
					parameters.Add(ResourceCipher.StringTable.GetString(15258),args[0]);
					parameters.Add(ResourceCipher.StringTable.GetString(15298),args[1]);
					parameters.Add(ResourceCipher.StringTable.GetString(15234),args[2]);
					// Uses five args: the first three keep the names from the previous branch, and
					// two more names follow.
					parameters.Add(ResourceCipher.StringTable.GetString(15350),args[3]);
					parameters.Add(ResourceCipher.StringTable.GetString(15370),args[4]);
					XmlDocument document=XmlTransport.Query(address,method,parameters);
					return null;
				}
			}
			catch(System.Exception)
			{
			}
			// Reached for an unrecognized method name or after any caught exception.
			return null;
		}
	}
}
