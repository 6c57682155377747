using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;

namespace BuildingDesign.Velnora.DatabaseEditor;

/// <summary>
/// What a luminaire, lamp, group or producer database says of itself: when and with which writer it
/// was last edited, the last Velnora id given to an item and the log of the editing sessions
/// (the newest first).
/// </summary>
public class DatabaseInfo : ISerializable
{
	public DatabaseInfo()
		: this(DateTime.Now)
	{
	}

	public DatabaseInfo(DateTime lastEditDate)
	{
		LastEditDate = lastEditDate;
		XmlWriterVersion = Writer.CurrentVersion;
		SessionLogs = new List<SessionLog>();
	}

	public DateTime LastEditDate { get; set; }

	public int XmlWriterVersion { get; set; }

	/// <summary>
	/// The Velnora id given last; a new item takes the next one.
	/// </summary>
	public int LastUsedVelnoraId { get; private set; }

	/// <summary>
	/// The editing sessions, the current (newest) one first.
	/// </summary>
	public List<SessionLog> SessionLogs { get; private set; }

	public void IncrementLastUsedVelnoraId()
	{
		LastUsedVelnoraId++;
	}

	/// <summary>
	/// Takes the highest Velnora id of <paramref name="items"/> as the last one used.
	/// </summary>
	public void SetLastUsedIdFromItems(IEnumerable<IHaveDynamicProperties> items)
	{
		LastUsedVelnoraId = items?.Select(i => i.Value(BuildingDesign.Velnora.Helper.VelnoraIdProperty)).DefaultIfEmpty(0).Max() ?? 0;
	}

	/// <summary>
	/// Opens a new session of <paramref name="userName"/>: it goes first in the log, with the next id.
	/// </summary>
	public void AddSessionLog(string userName)
	{
		int id = SessionLogs.Count == 0 ? 1 : SessionLogs.Max(l => l.Id) + 1;
		SessionLogs.Insert(0, new SessionLog(userName, DateTime.Now, id));
	}

	public void Serialize(ISerializationData data)
	{
		data.AddValueType(LastEditDate, nameof(LastEditDate));
		data.AddValueType(XmlWriterVersion, nameof(XmlWriterVersion));
		data.AddValueType(LastUsedVelnoraId, nameof(LastUsedVelnoraId));
		data.Add(SessionLogs, nameof(SessionLogs));
	}

	public class Activator : IObjectActivator
	{
		public bool CanFillProperties => false;

		public object CreateObject(IDeserializationData data)
		{
			var info = new DatabaseInfo(data.GetPropertyValue(nameof(LastEditDate), default(DateTime)))
			{
				XmlWriterVersion = data.GetPropertyValue(nameof(XmlWriterVersion), 0),
				LastUsedVelnoraId = data.GetPropertyValue(nameof(LastUsedVelnoraId), 0),
			};
			IEnumerable<SessionLog> logs = data.GetPropertyValue<IEnumerable<SessionLog>>(nameof(SessionLogs), null);
			if (logs != null)
			{
				info.SessionLogs.AddRange(logs);
				info.SessionLogs.Sort();
			}
			return info;
		}

		public void FillProperties(IDeserializationData data, object item)
		{
			throw new NotSupportedException();
		}
	}
}
