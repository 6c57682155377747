/*
 * Holds one welcome-page message and orders messages newest first by date. Serialize writes its
 * four values by name, and the nested Activator reads them back by the same names into the
 * constructor.
 */
using System;
using LorsaRa.Common.XML;

namespace LorsaRa.Common.WelcomePage
{
	/// <summary>
	/// A message shown on the welcome page: who wrote it, its text, when, and a link to more.
	/// Messages sort the newest first.
	/// </summary>
	public class Message : IComparable<Message>, IComparable, ISerializable
	{
		public Message(string author, string text, DateTime date, string link)
		{
			Author = author;
			Text = text;
			Date = date;
			Link = link;
		}

		public string Author { get; }

		public string Text { get; }

		public DateTime Date { get; }

		public string Link { get; }

		/// <summary>
		/// Compares the other message's date with this one, which reverses the usual order. A
		/// message of 2 May against one of 1 May gives -1, so the newer one sorts first; a null
		/// other also gives -1, which puts this message ahead of it.
		/// </summary>
		public int CompareTo(Message other) => other == null ? -1 : other.Date.CompareTo(Date);

		int IComparable.CompareTo(object obj) => CompareTo(obj as Message);

		public override string ToString() => Text;

		public void Serialize(ISerializationData data)
		{
			data.Add(Author, nameof(Author));
			data.Add(Text, nameof(Text));
			data.AddValueType(Date, nameof(Date));
			data.Add(Link, nameof(Link));
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			/// <summary>
			/// The properties have no setters, so every value goes through the constructor here; a
			/// missing Date becomes DateTime.MinValue.
			/// </summary>
			public object CreateObject(IDeserializationData data) => new Message(data.GetPropertyValue<string>(nameof(Author)), data.GetPropertyValue<string>(nameof(Text)),
				data.GetPropertyValue(nameof(Date), DateTime.MinValue), data.GetPropertyValue<string>(nameof(Link)));

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}
}
