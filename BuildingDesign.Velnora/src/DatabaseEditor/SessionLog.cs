/*
 * Records one editor session as a user name, date and numeric id, writes them through
 * ISerializable and rebuilds them with the nested Activator, which reads back the same property
 * names. CompareTo orders sessions by date, newest first.
 */
using System;
using LorsaRa.Common.XML;

namespace BuildingDesign.Velnora.DatabaseEditor;

/// <summary>
/// Class for identification of the data in the editor session.
/// </summary>
public class SessionLog : ISerializable, IComparable<SessionLog>
{
    public DateTime Date { get; private set; }

    public string UserName { get; private set; }

    public int Id { get; private set; }

    public SessionLog(string userName, DateTime date, int id)
    {
        Date = date;
        UserName = userName;
        Id = id;
    }

    public void Serialize(ISerializationData data)
    {
        data.Add(UserName, nameof(UserName), SerializationType.Value);
        data.AddValueType(Date, nameof(Date));
        data.AddValueType(Id, nameof(Id));
    }

    /// <inheritdoc />
    public int CompareTo(SessionLog? other)
    {
        // Compares the other date to this one, reversing the usual order: if this session is
        // later, the result is negative, so a sort puts later sessions first.
        return other.Date.CompareTo(Date);
    }

    public class Activator : IObjectActivator
    {
        /// <inheritdoc />
        public bool CanFillProperties => false;

        /// <inheritdoc />
        public object CreateObject(IDeserializationData data)
        {
            // Properties absent from the data yield a null user name, the default date and id 0.
            return new SessionLog(userName: data.GetPropertyValue<string>(nameof(UserName), null),
                                  date: data.GetPropertyValue(nameof(Date), default(DateTime)),
                                  id: data.GetPropertyValue<int>(nameof(Id), 0));
        }

        /// <inheritdoc />
        public void FillProperties(IDeserializationData data, object item)
        {
            throw new NotSupportedException();
        }
    }
}
