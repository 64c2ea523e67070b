using System;
using System.IO;
using System.Text;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ExternalDb;

namespace Autodesk.SteelConnectionsDB
{
	/// <summary>
	/// The saved data of one engine object: its uid, its class and its data. Written as the uid
	/// (16 bytes), then the class name and the data, each an Int32 length and its bytes.
	/// </summary>
	internal class FilerObjectSaveDescriptor : IDisposable
	{
		public FilerObjectSaveDescriptor()
		{ }

		public FilerObjectSaveDescriptor(FilerObject obj, UidDictionary uidDictionary)
		{
			Id = obj.GetUniqueId();
			SCAssert.Assert(uidDictionary.GetHandle(Id) == obj.Handle, "The object is not in the given database");
			ClassName = obj.GetType().FullName;
			Data = obj.SaveData();
		}

		public Guid Id { get; private set; }
		internal string ClassName { get; private set; } = string.Empty;
		internal byte[] Data { get; private set; } = Array.Empty<byte>();

		public int GetNumBytes()
		{
			return 16 + sizeof(Int32) + Encoding.UTF8.GetByteCount(ClassName) + sizeof(Int32) + Data.Length;
		}

		public void SaveTo(Stream stream)
		{
			byte[] className = Encoding.UTF8.GetBytes(ClassName);
			stream.Write(Id.ToByteArray(), 0, 16);
			stream.Write(BitConverter.GetBytes(className.Length), 0, 4);
			stream.Write(className, 0, className.Length);
			stream.Write(BitConverter.GetBytes(Data.Length), 0, 4);
			stream.Write(Data, 0, Data.Length);
		}

		/// <summary>Reads what SaveTo wrote; false when the bytes run out or name no object class.</summary>
		public bool LoadFrom(Stream stream, out int readBytes)
		{
			long start = stream.Position;
			byte[] uid = ReadBytes(stream, 16);
			byte[] className = uid is null ? null : ReadBlock(stream);
			byte[] data = className is null ? null : ReadBlock(stream);
			readBytes = (int)(stream.Position - start);
			if (data is null || FilerObject.Create(Encoding.UTF8.GetString(className)) is null)
				return false;

			Id = new Guid(uid);
			ClassName = Encoding.UTF8.GetString(className);
			Data = data;
			return true;
		}

		// The descriptor holds managed bytes only: there is nothing to release.
		public void Dispose()
		{ }

		static byte[] ReadBlock(Stream stream)
		{
			byte[] length = ReadBytes(stream, 4);
			return length is null ? null : ReadBytes(stream, BitConverter.ToInt32(length, 0));
		}

		static byte[] ReadBytes(Stream stream, int count)
		{
			if (count < 0 || count > stream.Length - stream.Position)
				return null;
			byte[] bytes = new byte[count];
			stream.ReadExactly(bytes, 0, count);
			return bytes;
		}
	}
}
