/*
 * Saves and loads model objects in one file format: a BinaryWriter header with the tag "LGMF", a
 * model flag (by default the model type's full name), a count-prefixed list of string key/value
 * properties, and then the model written by BinaryFormatter into a GZip stream. GenericModelFile
 * ties a file path to a ModelSerializer and, on every save, puts a SaveTime entry into the
 * properties it writes. ModelFileHelper creates these file objects, reads the header, and can find
 * a file's model type without moving the stream. SerializableModel is a separate base class that
 * serializes each instance field under the key "DeclaringTypeName.FieldName".
 */
namespace Qualero.LineGene.Models
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;

    /// <summary>
    /// 保存一个模型的文件.
    /// </summary>
    public interface IModelFile<T>
    {
        string FilePath { get; }

        bool Exists();

        T Load();

        void Save(T model);
    }

    /// <summary>
    /// 保存一个模型及其属性表的文件.
    /// </summary>
    public interface IModelFile2<T>
    {
        string FilePath { get; }

        bool Exists();

        ModelFile2Data<T> Load();

        void Save(T model);

        void Save(T model, StringProperties properties);
    }

    /// <summary>
    /// 模型文件的内容: 模型与属性表.
    /// </summary>
    public class ModelFile2Data<T>
    {
        /// <summary>
        /// A null table becomes an empty one, so Properties is never null.
        /// </summary>
        public ModelFile2Data(T model, StringProperties properties)
        {
            Model = model;
            Properties = properties ?? new StringProperties();
        }

        public T Model { get; private set; }

        public StringProperties Properties { get; private set; }
    }

    /// <summary>
    /// 模型文件格式的读写: 文件头 "LGMF", 模型标记, 属性表, 再是压缩后的模型 (二进制序列化).
    /// </summary>
    public class ModelSerializer<T>
    {
        /// <summary>
        /// BinaryWriter writes this as a length-prefixed string. ReadHeader compares the header
        /// against its own copy of the same text, so both places must change together.
        /// </summary>
        private const string Magic = "LGMF";

        private readonly string modelFlag;

        public ModelSerializer(string modelFlag)
        {
            this.modelFlag = modelFlag;
        }

        public void Save(Stream stream, T model, StringProperties properties)
        {
            var writer = new BinaryWriter(stream);
            writer.Write(Magic);
            writer.Write(modelFlag);
            // When properties is null, a count of 0 is written. Writing the keys before the data
            // lets ReadHeader loop over exactly that many pairs.
            string[] keys = properties == null ? new string[0] : properties.Keys.ToArray();
            writer.Write(keys.Length);
            foreach (string key in keys)
            {
                writer.Write(key);
                writer.Write(properties.Get(key));
            }
            // The header is flushed to the stream before the compressed body begins. leaveOpen is
            // true so the caller's stream stays open, and disposing the GZipStream finishes the
            // compressed data.
            writer.Flush();
            using (var zip = new GZipStream(stream, CompressionMode.Compress, true))
                new BinaryFormatter().Serialize(zip, model);
        }

        /// <summary>
        /// The incoming value of properties is ignored, because ReadHeader always replaces it. A
        /// flag that does not match, such as one from a file saved for another model type, throws
        /// InvalidDataException before anything is deserialized.
        /// </summary>
        public T Load(Stream stream, ref StringProperties properties)
        {
            string flag = ModelFileHelper.ReadHeader(stream, out properties);
            if (flag != modelFlag)
                throw new InvalidDataException(string.Format("The file holds '{0}', not '{1}'.", flag, modelFlag));
            // leaveOpen is true, so the caller still owns the stream and closes it.
            using (var zip = new GZipStream(stream, CompressionMode.Decompress, true))
                return (T)new BinaryFormatter().Deserialize(zip);
        }
    }

    /// <summary>
    /// 通用模型文件.
    /// </summary>
    public class GenericModelFile<T> : IModelFile<T>, IModelFile2<T>
    {
        private readonly ModelSerializer<T> serializer;

        public GenericModelFile(string filePath, string modelFlag)
        {
            FilePath = filePath;
            serializer = new ModelSerializer<T>(modelFlag);
        }

        public string FilePath { get; private set; }

        public bool Exists()
        {
            return File.Exists(FilePath);
        }

        public virtual T Load()
        {
            return LoadData().Model;
        }

        public virtual void Save(T model)
        {
            Save(model, null);
        }

        /// <summary>
        /// 保存模型与属性表; 属性表中记下保存时间 SaveTime.
        /// </summary>
        public virtual void Save(T model, StringProperties properties)
        {
            // SaveTime is set on the DeepClone result, not directly on the argument. It is local
            // time in the fixed pattern year-month-day hour:minute:second.
            properties = properties == null ? new StringProperties() : properties.DeepClone();
            properties.Set("SaveTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // GetFullPath turns a bare file name into a path under the current directory, so
            // GetDirectoryName always has a folder to create. CreateDirectory also creates any
            // missing parent folders.
            string dir = Path.GetDirectoryName(Path.GetFullPath(FilePath));
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // FileMode.Create replaces any existing file at this path.
            using (var stream = new FileStream(FilePath, FileMode.Create, FileAccess.Write))
                serializer.Save(stream, model, properties);
        }

        /// <summary>
        /// This is an explicit interface implementation because IModelFile&lt;T&gt;.Load and
        /// IModelFile2&lt;T&gt;.Load differ only in return type. Callers using IModelFile2 get the
        /// properties along with the model.
        /// </summary>
        ModelFile2Data<T> IModelFile2<T>.Load()
        {
            return LoadData();
        }

        private ModelFile2Data<T> LoadData()
        {
            // FileShare.Read lets other readers open the same file at the same time.
            using (var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                StringProperties properties = null;
                T model = serializer.Load(stream, ref properties);
                return new ModelFile2Data<T>(model, properties);
            }
        }
    }

    /// <summary>
    /// 模型文件工具.
    /// </summary>
    public static class ModelFileHelper
    {
        /// <summary>
        /// 模型标记: 模型类型的完整名称.
        /// </summary>
        public static string GetModelFlag(Type modelType)
        {
            // FullName includes the namespace. DetectModelType maps the flag back to a type with
            // Assembly.GetType, so renaming or moving a model type stops older files from being
            // detected, and loading them fails the flag check.
            return modelType.FullName;
        }

        public static IModelFile<T> CreateModelFile<T>(string filePath)
        {
            return new GenericModelFile<T>(filePath, GetModelFlag(typeof(T)));
        }

        public static IModelFile2<T> CreateModelFile2<T>(string filePath)
        {
            return new GenericModelFile<T>(filePath, GetModelFlag(typeof(T)));
        }

        /// <summary>
        /// 由文件头得出模型类型; 流的位置回到原处. 不是模型文件或类型未知时为 null.
        /// </summary>
        public static Type DetectModelType(Stream stream)
        {
            // The stream must be seekable, because Position is read here and set back in the
            // finally block.
            long position = stream.Position;
            try
            {
                StringProperties properties;
                string flag = ReadHeader(stream, out properties);
                // Only this assembly is searched; a flag naming a type it does not contain gives
                // null.
                return typeof(ModelFileHelper).Assembly.GetType(flag);
            }
            catch (InvalidDataException)
            {
                return null;
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            finally
            {
                stream.Position = position;
            }
        }

        /// <summary>
        /// The BinaryReader is not disposed, because disposing it would also close the caller's
        /// stream.
        /// </summary>
        internal static string ReadHeader(Stream stream, out StringProperties properties)
        {
            var reader = new BinaryReader(stream);
            if (reader.ReadString() != "LGMF")
                throw new InvalidDataException("Not a model file.");
            string flag = reader.ReadString();
            properties = new StringProperties();
            // A count of zero or less reads no pairs.
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string key = reader.ReadString();
                properties.Set(key, reader.ReadString());
            }
            return flag;
        }
    }

    /// <summary>
    /// 按字段序列化的模型基类 (<see cref="ISerializable"/>): 保存本类及基类的全部实例字段.
    /// </summary>
    [Serializable]
    public abstract class SerializableModel : ISerializable
    {
        protected SerializableModel()
        {
        }

        /// <summary>
        /// Serialization calls this constructor, so each derived class needs its own
        /// (SerializationInfo, StreamingContext) constructor that chains here.
        /// SerializationInfo.GetValue throws when a key is missing, so a field added to a class
        /// stops older data from loading.
        /// </summary>
        protected SerializableModel(SerializationInfo info, StreamingContext context)
        {
            foreach (FieldInfo field in GetFields(GetType()))
                field.SetValue(this, info.GetValue(field.DeclaringType.Name + "." + field.Name, field.FieldType));
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            foreach (FieldInfo field in GetFields(GetType()))
                info.AddValue(field.DeclaringType.Name + "." + field.Name, field.GetValue(this), field.FieldType);
        }

        /// <summary>
        /// This walks from the runtime type up to, but not including, SerializableModel.
        /// DeclaredOnly keeps inherited fields from being counted twice, and [NonSerialized] fields
        /// are skipped. Auto-property backing fields are included. The key prefix is the short type
        /// name, so two classes in one hierarchy with the same name but different namespaces would
        /// produce the same keys.
        /// </summary>
        private static FieldInfo[] GetFields(Type type)
        {
            var fields = new System.Collections.Generic.List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(SerializableModel); t = t.BaseType)
            {
                fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsNotSerialized));
            }
            return fields.ToArray();
        }
    }
}
