/*
 * Holds a template's hash string, unique id and raw binary data.
 */
using System;

namespace Autodesk.SteelConnectionsDB
{
	internal class CustomTemplateInfo
	{
		public string _hash = string.Empty;
		public Guid _uid = Guid.Empty;
		public byte[] _binaryData;
	}
}
