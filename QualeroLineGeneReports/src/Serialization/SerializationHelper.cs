/*
 * Turns object graphs into XML and back by reflection. Save and SaveToString share WriteRoot,
 * which tags the root with a format attribute and hands off to WriteValue; Load checks the root
 * name and calls ReadValue. Both directions recurse through the same dispatch: null, Font, simple
 * values, collections, then aliased objects. Collections are recognised by declared type on both
 * sides, so the reader, which knows only declared types, takes the writer's branch.
 * GetStoredProperties picks the properties on both sides, and one shared alias binder names the
 * types.
 */
namespace Qualero.LineGene.Reports.Serialization
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// 把对象存为 XML 文件 (模板 .rpt, 设计器设置) 并读回.
    /// <para>
    /// 格式: 根元素 &lt;Object type="别名" format="1"&gt;; 每个对象写出它的公共属性中可读且有
    /// (任意访问级别) setter, 且未标 [XmlIgnore] 的那些, 按属性名排序, 每个属性一个同名子元素.
    /// 对象类型用 <see cref="Binder"/> 里登记的别名写在 type 属性上; 集合的每一项是一个 &lt;Item&gt;;
    /// null 写成 null="true". 简单值: 字符串原样, 数字按 InvariantCulture, 枚举按名字,
    /// Point/Size 为 "x,y", Color 为 "#AARRGGBB", Font 为 family/size/style/unit 属性.
    /// 读入时未知的属性元素被忽略, 缺少的属性保留构造时的默认值.
    /// </para>
    /// </summary>
    public static class SerializationHelper
    {
        private const string RootName = "Object";
        private const string ItemName = "Item";
        private const string TypeAttribute = "type";
        private const string NullAttribute = "null";
        private const string FormatAttribute = "format";
        /// <summary>
        /// Written on every root; Load does not read it back.
        /// </summary>
        private const string FormatVersion = "1";

        /// <summary>
        /// One instance, built on first use and shared by reading and writing, so both see the same
        /// aliases.
        /// </summary>
        private static readonly TypeAliasBinder _binder = CreateBinder();

        /// <summary>
        /// 类型别名表; 引擎自己的类型已登记.
        /// </summary>
        public static TypeAliasBinder Binder
        {
            get { return _binder; }
        }

        public static void Save(object obj, string path)
        {
            // 先在内存里生成整个文档, 出错时不会留下半个文件.
            XDocument doc = new XDocument(new XDeclaration("1.0", "utf-8", null), WriteRoot(obj));
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            // No byte order mark is written.
            settings.Encoding = new UTF8Encoding(false);
            // 文字里的换行写成实体, 读回时不被规范化.
            settings.NewLineHandling = NewLineHandling.Entitize;
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                doc.Save(writer);
            }
        }

        public static object Load(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            // Whitespace is preserved so that text values, such as label text with leading spaces,
            // read back unchanged.
            XDocument doc = XDocument.Load(path, LoadOptions.PreserveWhitespace);
            if (doc.Root == null || doc.Root.Name.LocalName != RootName)
            {
                throw new SerializationException(string.Format("'{0}' is not a saved object.", path));
            }
            // Reading the root as object lets whatever registered class it names come back;
            // callers cast, as ReportDocument.Load does.
            return ReadValue(doc.Root, typeof(object));
        }

        /// <summary>
        /// 对象的 XML 文本 (用于比较内容).
        /// </summary>
        internal static string SaveToString(object obj)
        {
            // Without indentation the text depends only on content, which is what AreEqual relies
            // on.
            return WriteRoot(obj).ToString(SaveOptions.DisableFormatting);
        }

        private static TypeAliasBinder CreateBinder()
        {
            TypeAliasBinder binder = new TypeAliasBinder();
            // These alias strings are what files hold in their type attributes; changing one
            // changes what Save writes and what Load looks up.
            binder.RegistryType(typeof(ReportDocument), "r01");
            binder.RegistryType(typeof(ReportSection), "r02");
            binder.RegistryType(typeof(ReportLabelElement), "r03");
            binder.RegistryType(typeof(ReportDataFieldElement), "r04");
            binder.RegistryType(typeof(ReportLineElement), "r05");
            binder.RegistryType(typeof(ReportTableElement), "r06");
            binder.RegistryType(typeof(ReportTableColumn), "r07");
            binder.RegistryType(typeof(ReportCurveElement), "r08");
            binder.RegistryType(typeof(ReportAxis), "r09");
            binder.RegistryType(typeof(ReportAxisScale), "r10");
            return binder;
        }

        private static XElement WriteRoot(object obj)
        {
            // Rejecting null here means Save and SaveToString never produce a root marked null.
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            XElement root = new XElement(RootName);
            root.SetAttributeValue(FormatAttribute, FormatVersion);
            WriteValue(root, typeof(object), obj);
            return root;
        }

        #region Write

        private static void WriteValue(XElement xe, Type declaredType, object value)
        {
            // Null is marked by an attribute rather than an empty element, so an empty string and
            // null stay distinct.
            if (value == null)
            {
                xe.SetAttributeValue(NullAttribute, "true");
                return;
            }

            Type type = value.GetType();
            Type itemType;
            // Font is checked before simple types and written as attributes, since it is a class
            // with no single text form.
            if (type == typeof(Font))
            {
                Font font = (Font)value;
                // OriginalFontName keeps the family as it was requested, which can differ from the
                // resolved Name.
                xe.SetAttributeValue("family", string.IsNullOrEmpty(font.OriginalFontName) ? font.Name : font.OriginalFontName);
                // The R format keeps every digit, so the float reads back equal.
                xe.SetAttributeValue("size", font.Size.ToString("R", CultureInfo.InvariantCulture));
                xe.SetAttributeValue("style", font.Style.ToString());
                xe.SetAttributeValue("unit", font.Unit.ToString());
            }
            else if (IsSimple(type))
            {
                xe.Value = FormatSimple(value);
            }
            else if (TryGetItemType(declaredType, out itemType))
            {
                // Collections are recognised by declared type, because that is all ReadValue has
                // to go on; each item becomes an Item element written with the collection's item
                // type.
                foreach (object item in (IEnumerable)value)
                {
                    XElement child = new XElement(ItemName);
                    WriteValue(child, itemType, item);
                    xe.Add(child);
                }
            }
            else
            {
                // Objects carry the alias of their runtime type, so a property declared as
                // ReportElement can hold a label or a line and read back as the same class.
                xe.SetAttributeValue(TypeAttribute, _binder.BindToName(type));
                foreach (PropertyInfo property in GetStoredProperties(type))
                {
                    XElement child = new XElement(property.Name);
                    // Each child is written with the property's declared type, the same type
                    // ReadValue will pass in.
                    WriteValue(child, property.PropertyType, property.GetValue(value, null));
                    xe.Add(child);
                }
            }
        }

        /// <summary>
        /// The tests run in the same order as in ParseSimple; anything not listed, such as int,
        /// bool or decimal, falls through to invariant-culture conversion.
        /// </summary>
        private static string FormatSimple(object value)
        {
            if (value is string)
            {
                return (string)value;
            }
            if (value is Enum)
            {
                return value.ToString();
            }
            if (value is Point)
            {
                Point pt = (Point)value;
                return FormatPair(pt.X, pt.Y);
            }
            if (value is Size)
            {
                Size size = (Size)value;
                return FormatPair(size.Width, size.Height);
            }
            if (value is Color)
            {
                // Example: Color.Red has ARGB 0xFFFF0000 and is written as "#FFFF0000"; named
                // colours lose their name and come back as plain ARGB values.
                return "#" + ((Color)value).ToArgb().ToString("X8", CultureInfo.InvariantCulture);
            }
            if (value is float)
            {
                return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            }
            if (value is double)
            {
                return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string FormatPair(int a, int b)
        {
            // Example: Point(10, -5) becomes "10,-5"; invariant culture keeps digits and the minus
            // sign the same on every machine.
            return a.ToString(CultureInfo.InvariantCulture) + "," + b.ToString(CultureInfo.InvariantCulture);
        }

        #endregion

        #region Read

        private static object ReadValue(XElement xe, Type declaredType)
        {
            // Only the exact text "true" means null; a missing attribute casts to a null string
            // and falls through.
            if ((string)xe.Attribute(NullAttribute) == "true")
            {
                return null;
            }

            Type itemType;
            // Size is parsed with invariant culture, and style and unit by enum name, matching the
            // writer.
            if (declaredType == typeof(Font))
            {
                return new Font(
                    (string)xe.Attribute("family"),
                    float.Parse((string)xe.Attribute("size"), CultureInfo.InvariantCulture),
                    (FontStyle)Enum.Parse(typeof(FontStyle), (string)xe.Attribute("style")),
                    (GraphicsUnit)Enum.Parse(typeof(GraphicsUnit), (string)xe.Attribute("unit")));
            }
            if (IsSimple(declaredType))
            {
                return ParseSimple(xe.Value, declaredType);
            }
            if (TryGetItemType(declaredType, out itemType))
            {
                // Items are always gathered into a List<T>, which suits properties typed List<T>,
                // IList<T> or IEnumerable<T>; arrays are copied out below.
                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                // Only Item children count; other child elements are skipped.
                foreach (XElement child in xe.Elements(ItemName))
                {
                    list.Add(ReadValue(child, itemType));
                }
                if (declaredType.IsArray)
                {
                    Array array = Array.CreateInstance(itemType, list.Count);
                    list.CopyTo(array, 0);
                    return array;
                }
                return list;
            }

            // The alias in the type attribute decides the class; the declared type only has to
            // accept it.
            Type type = _binder.BindToType((string)xe.Attribute(TypeAttribute));
            if (!declaredType.IsAssignableFrom(type))
            {
                throw new SerializationException(string.Format("Type '{0}' cannot be stored in '{1}'.", type.FullName, declaredType.FullName));
            }
            // Non-public constructors are allowed, which ReportDocument and ReportAxis need.
            object obj = Activator.CreateInstance(type, true);
            Dictionary<string, PropertyInfo> properties = GetStoredProperties(type).ToDictionary(x => x.Name);
            // Children without a matching stored property are ignored, and properties with no
            // child keep whatever the constructor set.
            foreach (XElement child in xe.Elements())
            {
                PropertyInfo property;
                if (properties.TryGetValue(child.Name.LocalName, out property))
                {
                    object value = ReadValue(child, property.PropertyType);
                    // Private and internal setters are used too, such as those of
                    // ReportDocument.Sections and ReportElement.Name.
                    property.GetSetMethod(true).Invoke(obj, new object[] { value });
                }
            }
            return obj;
        }

        private static object ParseSimple(string text, Type type)
        {
            if (type == typeof(string))
            {
                return text;
            }
            if (type.IsEnum)
            {
                // Enum names are matched case-sensitively; a combined flags text such as "Bold,
                // Italic" also parses.
                return Enum.Parse(type, text);
            }
            if (type == typeof(Point))
            {
                int[] pair = ParsePair(text);
                return new Point(pair[0], pair[1]);
            }
            if (type == typeof(Size))
            {
                int[] pair = ParsePair(text);
                return new Size(pair[0], pair[1]);
            }
            if (type == typeof(Color))
            {
                // Example: "#FFFF0000" parses as hex into the int -65536, which FromArgb turns
                // back into opaque red.
                return Color.FromArgb(int.Parse(text.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            }
            // Covers the remaining primitives and decimal, using invariant culture so a saved
            // "1.5" reads the same on every machine.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static int[] ParsePair(string text)
        {
            string[] parts = text.Split(',');
            // Text with anything other than exactly one comma is rejected; each part must be an
            // invariant integer.
            if (parts.Length != 2)
            {
                throw new FormatException(string.Format("'{0}' is not a pair of numbers.", text));
            }
            return new int[] { int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture) };
        }

        #endregion

        private static bool IsSimple(Type type)
        {
            // Types listed here are written as element text; everything else except Font becomes
            // an Item list or an aliased object.
            return type == typeof(string) || type.IsPrimitive || type.IsEnum || type == typeof(decimal)
                || type == typeof(Point) || type == typeof(Size) || type == typeof(Color);
        }

        /// <summary>
        /// 数组, List&lt;T&gt; 或 IEnumerable&lt;T&gt; 的元素类型.
        /// </summary>
        private static bool TryGetItemType(Type type, out Type itemType)
        {
            itemType = null;
            // Only these exact generic definitions count; a Dictionary or a custom collection
            // class, for example, is handled as an object.
            if (type.IsArray)
            {
                itemType = type.GetElementType();
            }
            else if (type.IsGenericType)
            {
                Type definition = type.GetGenericTypeDefinition();
                if (definition == typeof(List<>) || definition == typeof(IList<>) || definition == typeof(IEnumerable<>))
                {
                    itemType = type.GetGenericArguments()[0];
                }
            }
            return itemType != null;
        }

        private static IEnumerable<PropertyInfo> GetStoredProperties(Type type)
        {
            // Example: ReportElement.Type has no setter and ReportCurveElement.Lines is marked
            // XmlIgnore, so neither is stored, while Name has an internal setter and is. Inherited
            // XmlIgnore also counts, so ReportLineElement's Location override stays out. Ordinal
            // sorting by name keeps the output identical from run to run.
            return type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(x => x.GetGetMethod() != null
                    && x.GetSetMethod(true) != null
                    && x.GetIndexParameters().Length == 0
                    && !Attribute.IsDefined(x, typeof(XmlIgnoreAttribute), true))
                .OrderBy(x => x.Name, StringComparer.Ordinal);
        }
    }
}
