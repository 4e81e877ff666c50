// Stand-in for the outside library ESBasic, written from the project's callers.
// Namespace ESBasic.Helpers: safe event raising and small static helpers.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;
using ESBasic.Loggers;

namespace ESBasic.Helpers
{
    /// <summary>
    /// Raises an event one subscriber at a time. An exception from a subscriber is logged (when a
    /// logger is set) and the remaining subscribers are still called. A null handler does nothing.
    /// The Asyn forms raise the event on a thread-pool thread.
    /// </summary>
    public class EventSafeTrigger
    {
        private readonly string sourceName;

        public EventSafeTrigger()
            : this(null, null)
        {
        }

        public EventSafeTrigger(IAgileLogger logger, string sourceName)
        {
            this.AgileLogger = logger;
            this.sourceName = sourceName;
        }

        public IAgileLogger AgileLogger { get; set; }

        public void Action(string eventPath, CbGeneric handler)
        {
            this.Raise(eventPath, handler, d => ((CbGeneric)d)());
        }

        public void Action<T1>(string eventPath, CbGeneric<T1> handler, T1 obj1)
        {
            this.Raise(eventPath, handler, d => ((CbGeneric<T1>)d)(obj1));
        }

        public void Action<T1, T2>(string eventPath, CbGeneric<T1, T2> handler, T1 obj1, T2 obj2)
        {
            this.Raise(eventPath, handler, d => ((CbGeneric<T1, T2>)d)(obj1, obj2));
        }

        public void Action<T1, T2, T3>(string eventPath, CbGeneric<T1, T2, T3> handler, T1 obj1, T2 obj2, T3 obj3)
        {
            this.Raise(eventPath, handler, d => ((CbGeneric<T1, T2, T3>)d)(obj1, obj2, obj3));
        }

        public void ActionAsyn<T1>(string eventPath, CbGeneric<T1> handler, T1 obj1)
        {
            if (handler != null)
            {
                ThreadPool.QueueUserWorkItem(state => this.Action(eventPath, handler, obj1));
            }
        }

        public void ActionAsyn<T1, T2>(string eventPath, CbGeneric<T1, T2> handler, T1 obj1, T2 obj2)
        {
            if (handler != null)
            {
                ThreadPool.QueueUserWorkItem(state => this.Action(eventPath, handler, obj1, obj2));
            }
        }

        private void Raise(string eventPath, Delegate handler, Action<Delegate> call)
        {
            if (handler == null)
            {
                return;
            }
            foreach (Delegate subscriber in handler.GetInvocationList())
            {
                try
                {
                    call(subscriber);
                }
                catch (Exception ex)
                {
                    IAgileLogger logger = this.AgileLogger;
                    if (logger != null)
                    {
                        string location = string.IsNullOrEmpty(this.sourceName) ? eventPath : this.sourceName + "." + eventPath;
                        logger.Log(ex, location, ErrorLevel.Standard);
                    }
                }
            }
        }
    }

    public static class TypeHelper
    {
        /// <summary>
        /// The value a field of this type holds before it is set: zero for value types, null otherwise.
        /// </summary>
        public static object GetDefaultValue(Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        /// <summary>
        /// The class name without its namespace or generic arity, e.g. "List" for List&lt;int&gt;.
        /// </summary>
        public static string GetClassSimpleName(Type type)
        {
            string name = type.Name;
            int tick = name.IndexOf('`');
            return tick < 0 ? name : name.Substring(0, tick);
        }
    }

    public static class PublicHelper
    {
        /// <summary>
        /// A size for display, such as "512B", "1.5KB" or "3.25MB", with two decimals.
        /// </summary>
        public static string GetSizeString(ulong size)
        {
            return PublicHelper.GetSizeString(size, 2);
        }

        /// <summary>
        /// A size for display with scale decimals (bytes are shown without decimals).
        /// </summary>
        public static string GetSizeString(ulong size, byte scale)
        {
            const double kb = 1024;
            if (size < kb)
            {
                return size.ToString(CultureInfo.InvariantCulture) + "B";
            }
            string format = "F" + scale.ToString(CultureInfo.InvariantCulture);
            if (size < kb * kb)
            {
                return (size / kb).ToString(format, CultureInfo.InvariantCulture) + "KB";
            }
            if (size < kb * kb * kb)
            {
                return (size / (kb * kb)).ToString(format, CultureInfo.InvariantCulture) + "MB";
            }
            return (size / (kb * kb * kb)).ToString(format, CultureInfo.InvariantCulture) + "GB";
        }
    }

    public static class StringHelper
    {
        /// <summary>
        /// Joins the strings with the separator between each two of them.
        /// </summary>
        public static string ContactString(IEnumerable<string> strings, string separator)
        {
            return string.Join(separator, strings);
        }
    }

    public static class MachineHelper
    {
        /// <summary>
        /// Reads the key as a date (invariant culture) and tells whether today is later than it.
        /// An empty or unreadable key gives false. The project calls this only from its
        /// single-instance guard, when that guard's machine check is on.
        /// </summary>
        public static bool IsGreater(string machineKey)
        {
            DateTime limit;
            if (string.IsNullOrEmpty(machineKey) || !DateTime.TryParse(machineKey, CultureInfo.InvariantCulture, DateTimeStyles.None, out limit))
            {
                return false;
            }
            return DateTime.Now.Date > limit.Date;
        }
    }

    public static class FileHelper
    {
        private static readonly char[] separators = new char[] { '\\', '/' };

        /// <summary>
        /// The file name after the last '\' or '/', so paths written on either kind of system work.
        /// </summary>
        public static string GetFileNameNoPath(string filePath)
        {
            if (filePath == null)
            {
                return null;
            }
            int index = filePath.LastIndexOfAny(FileHelper.separators);
            return index < 0 ? filePath : filePath.Substring(index + 1);
        }

        /// <summary>
        /// The part of the path before the last '\' or '/' (empty when there is none).
        /// </summary>
        public static string GetFileDirectory(string filePath)
        {
            if (filePath == null)
            {
                return null;
            }
            int index = filePath.LastIndexOfAny(FileHelper.separators);
            return index < 0 ? string.Empty : filePath.Substring(0, index);
        }

        /// <summary>
        /// The directory separator of this system.
        /// </summary>
        public static char GetFilePathSeparatorChar()
        {
            return Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The separator of the other kind of system: '/' on Windows, '\' elsewhere.
        /// </summary>
        public static char GetFilePathSeparatorCharOpposite()
        {
            return Path.DirectorySeparatorChar == '\\' ? '/' : '\\';
        }

        public static ulong GetFileSize(string filePath)
        {
            return (ulong)new FileInfo(filePath).Length;
        }

        /// <summary>
        /// Reads exactly count bytes from the stream into buff, starting at offset. Throws when the
        /// stream ends first.
        /// </summary>
        public static void ReadFileData(Stream stream, byte[] buff, int count, int offset)
        {
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(buff, offset + done, count - done);
                if (read <= 0)
                {
                    throw new EndOfStreamException(string.Format("Only {0} of {1} bytes could be read.", done, count));
                }
                done += read;
            }
        }

        /// <summary>
        /// Asks the user for a file to open. Returns null when the user cancels or when no
        /// Windows Forms dialog is available (anywhere but the Windows desktop).
        /// </summary>
        public static string GetFileToOpen(string title)
        {
            return WindowsDialogs.ShowFileDialog("System.Windows.Forms.OpenFileDialog", title, null, null);
        }

        /// <summary>
        /// Asks the user where to save a file, proposing defaultName in initialDirectory (null: the
        /// dialog's own choice). Returns null when the user cancels or when no Windows Forms dialog
        /// is available.
        /// </summary>
        public static string GetPathToSave(string title, string defaultName, string initialDirectory)
        {
            return WindowsDialogs.ShowFileDialog("System.Windows.Forms.SaveFileDialog", title, defaultName, initialDirectory);
        }
    }

    public static class WindowsHelper
    {
        /// <summary>
        /// Asks a yes/no question; true for yes. Returns false when no Windows Forms message box is
        /// available.
        /// </summary>
        public static bool ShowQuery(string query)
        {
            return WindowsDialogs.ShowYesNo(query);
        }
    }

    /// <summary>
    /// Reaches the Windows Forms dialogs by reflection, so this netstandard library does not depend
    /// on them. Where System.Windows.Forms cannot be loaded, the dialogs act as if cancelled.
    /// </summary>
    internal static class WindowsDialogs
    {
        private const string FormsAssembly = ", System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
        private const int DialogResultOK = 1;
        private const int DialogResultYes = 6;
        private const int MessageBoxButtonsYesNo = 4;

        internal static string ShowFileDialog(string typeName, string title, string fileName, string initialDirectory)
        {
            Type type = WindowsDialogs.GetFormsType(typeName);
            if (type == null)
            {
                return null;
            }
            object dialog = Activator.CreateInstance(type);
            try
            {
                type.GetProperty("Title").SetValue(dialog, title ?? string.Empty, null);
                if (fileName != null)
                {
                    type.GetProperty("FileName").SetValue(dialog, fileName, null);
                }
                if (initialDirectory != null)
                {
                    type.GetProperty("InitialDirectory").SetValue(dialog, initialDirectory, null);
                }
                object result = type.GetMethod("ShowDialog", Type.EmptyTypes).Invoke(dialog, null);
                if (Convert.ToInt32(result, CultureInfo.InvariantCulture) != WindowsDialogs.DialogResultOK)
                {
                    return null;
                }
                return (string)type.GetProperty("FileName").GetValue(dialog, null);
            }
            finally
            {
                IDisposable disposable = dialog as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }

        internal static bool ShowYesNo(string text)
        {
            Type messageBox = WindowsDialogs.GetFormsType("System.Windows.Forms.MessageBox");
            Type buttons = WindowsDialogs.GetFormsType("System.Windows.Forms.MessageBoxButtons");
            if (messageBox == null || buttons == null)
            {
                return false;
            }
            MethodInfo show = messageBox.GetMethod("Show", new Type[] { typeof(string), typeof(string), buttons });
            object result = show.Invoke(null, new object[] { text, string.Empty, Enum.ToObject(buttons, WindowsDialogs.MessageBoxButtonsYesNo) });
            return Convert.ToInt32(result, CultureInfo.InvariantCulture) == WindowsDialogs.DialogResultYes;
        }

        private static Type GetFormsType(string typeName)
        {
            try
            {
                return Type.GetType(typeName + WindowsDialogs.FormsAssembly, false);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public enum XmlPropertyPosition
    {
        /// <summary>
        /// The value is the text of a child element named after the property.
        /// </summary>
        Node
    }

    /// <summary>
    /// Reads and writes values as child elements of an XmlNode, and copies an object's public
    /// read-write properties to and from such elements. Values are written in the invariant culture;
    /// byte arrays as base64; a null value writes no element.
    /// </summary>
    public static class XmlHelper
    {
        private const string ItemName = "Item";

        /// <summary>
        /// Sets the child element named propertyName to value (creating it when missing). A null
        /// value removes the element, so GetPropertyValue gives null back.
        /// </summary>
        public static void SetPropertyValue(XmlNode node, string propertyName, string value, XmlPropertyPosition position)
        {
            XmlNode child = XmlHelper.GetChildNode(node, propertyName);
            if (value == null)
            {
                if (child != null)
                {
                    node.RemoveChild(child);
                }
                return;
            }
            if (child == null)
            {
                child = node.OwnerDocument.CreateElement(propertyName);
                node.AppendChild(child);
            }
            child.InnerText = value;
        }

        /// <summary>
        /// The text of the child element named propertyName, else the value of the attribute of
        /// that name, else null.
        /// </summary>
        public static string GetPropertyValue(XmlNode node, string propertyName)
        {
            XmlNode child = XmlHelper.GetChildNode(node, propertyName);
            if (child != null)
            {
                return child.InnerText;
            }
            XmlAttribute attribute = node.Attributes == null ? null : node.Attributes[propertyName];
            return attribute == null ? null : attribute.Value;
        }

        /// <summary>
        /// The first child element with that name, or null.
        /// </summary>
        public static XmlNode GetChildNode(XmlNode node, string childName)
        {
            if (node == null)
            {
                return null;
            }
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element && child.Name == childName)
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes each public read-write property of obj as a child element of node. Nested objects
        /// become nested elements; lists and arrays hold one Item element per entry.
        /// </summary>
        public static void FillObjectNode(XmlNode node, object obj)
        {
            foreach (PropertyInfo property in XmlHelper.GetProperties(obj.GetType()))
            {
                object value = property.GetValue(obj, null);
                if (value == null)
                {
                    continue;
                }
                XmlNode child = node.OwnerDocument.CreateElement(property.Name);
                XmlHelper.WriteValue(child, value);
                node.AppendChild(child);
            }
        }

        /// <summary>
        /// Sets the public read-write properties of obj from the child elements of node that
        /// FillObjectNode wrote. Properties without an element keep their value.
        /// </summary>
        public static void ConfigObject(XmlNode node, object obj)
        {
            foreach (PropertyInfo property in XmlHelper.GetProperties(obj.GetType()))
            {
                XmlNode child = XmlHelper.GetChildNode(node, property.Name);
                if (child != null)
                {
                    property.SetValue(obj, XmlHelper.ReadValue(child, property.PropertyType), null);
                }
            }
        }

        private static IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                {
                    yield return property;
                }
            }
        }

        private static void WriteValue(XmlNode element, object value)
        {
            Type type = value.GetType();
            if (XmlHelper.IsSimple(type))
            {
                element.InnerText = XmlHelper.ToText(value);
                return;
            }
            IEnumerable list = value as IEnumerable;
            if (list != null)
            {
                foreach (object item in list)
                {
                    XmlNode itemNode = element.OwnerDocument.CreateElement(XmlHelper.ItemName);
                    if (item != null)
                    {
                        XmlHelper.WriteValue(itemNode, item);
                    }
                    element.AppendChild(itemNode);
                }
                return;
            }
            XmlHelper.FillObjectNode(element, value);
        }

        private static object ReadValue(XmlNode element, Type type)
        {
            if (XmlHelper.IsSimple(type))
            {
                return XmlHelper.FromText(element.InnerText, type);
            }
            Type itemType = XmlHelper.GetItemType(type);
            if (itemType != null)
            {
                IList items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                foreach (XmlNode child in element.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element && child.Name == XmlHelper.ItemName)
                    {
                        items.Add(child.HasChildNodes ? XmlHelper.ReadValue(child, itemType) : null);
                    }
                }
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(itemType, items.Count);
                    items.CopyTo(array, 0);
                    return array;
                }
                if (type.IsAssignableFrom(items.GetType()))
                {
                    return items;
                }
                IList target = (IList)Activator.CreateInstance(type);
                foreach (object item in items)
                {
                    target.Add(item);
                }
                return target;
            }
            object obj = Activator.CreateInstance(type);
            XmlHelper.ConfigObject(element, obj);
            return obj;
        }

        private static Type GetItemType(Type type)
        {
            if (type.IsArray)
            {
                return type.GetElementType();
            }
            bool genericList = type.IsGenericType && (type.IsInterface || typeof(IList).IsAssignableFrom(type));
            if (genericList)
            {
                Type[] arguments = type.GetGenericArguments();
                return arguments.Length == 1 ? arguments[0] : null;
            }
            return null;
        }

        private static bool IsSimple(Type type)
        {
            Type inner = Nullable.GetUnderlyingType(type) ?? type;
            return inner.IsPrimitive || inner.IsEnum || inner == typeof(string) || inner == typeof(decimal)
                || inner == typeof(DateTime) || inner == typeof(TimeSpan) || inner == typeof(Guid) || inner == typeof(byte[]);
        }

        private static string ToText(object value)
        {
            if (value is byte[])
            {
                return Convert.ToBase64String((byte[])value);
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }
            if (value is TimeSpan || value is Guid || value is Enum)
            {
                return value.ToString();
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object FromText(string text, Type type)
        {
            Type inner = Nullable.GetUnderlyingType(type) ?? type;
            if (inner == typeof(string))
            {
                return text;
            }
            if (inner == typeof(byte[]))
            {
                return Convert.FromBase64String(text);
            }
            if (inner.IsEnum)
            {
                return Enum.Parse(inner, text);
            }
            if (inner == typeof(DateTime))
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (inner == typeof(TimeSpan))
            {
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            }
            if (inner == typeof(Guid))
            {
                return new Guid(text);
            }
            return Convert.ChangeType(text, inner, CultureInfo.InvariantCulture);
        }
    }
}
