using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Documents;
using LorsaRa.Common.MVVM;

namespace LorsaRa.Common.WelcomePage
{
	/// <summary>
	/// The view model of the page shown while no document is open: the commands of the documents,
	/// the documents opened lately, the links and the messages, counting those newer than the
	/// last time the messages were read.
	/// </summary>
	public class WelcomePage : SimpleViewModelBase<DocumentsViewModel>
	{
		#region Variables
		private bool _isEnabled;
		private IList<Hyperlink> _welcomePageHyperlinks;
		private NotifyChangeList<Uri> _recentProjects;
		private object _logo;
		private IMessagesSource _messagesSource;
		private NotifyChangeList<Message> _messages = new NotifyChangeList<Message>();
		private DateTime _messagesDateTime;
		private int _numberOfRecentMessages;
		#endregion

		#region Constructors
		public WelcomePage(DocumentsViewModel documents, IMessagesSource messagesSource)
			: base(documents)
		{
			_messagesSource = messagesSource;
		}
		#endregion

		#region Properties
		/// <summary>
		/// The documents that the commands of the page act on.
		/// </summary>
		public DocumentsViewModel Documents => Model;

		public bool IsEnabled
		{
			get { return _isEnabled; }
			set { SetValue(nameof(IsEnabled), _isEnabled != value, value, ref _isEnabled); }
		}

		public IList<Hyperlink> WelcomePageHyperlinks
		{
			get { return _welcomePageHyperlinks; }
			set { SetValue(nameof(WelcomePageHyperlinks), _welcomePageHyperlinks != value, value, ref _welcomePageHyperlinks); }
		}

		/// <summary>
		/// The documents opened lately.
		/// </summary>
		public NotifyChangeList<Uri> RecentProjects
		{
			get { return _recentProjects; }
			set { SetValue(nameof(RecentProjects), _recentProjects != value, value, ref _recentProjects); }
		}

		/// <summary>
		/// The logo shown on the page.
		/// </summary>
		public object Logo
		{
			get { return _logo; }
			set { SetValue(nameof(Logo), _logo != value, value, ref _logo); }
		}

		public IMessagesSource MessagesSource
		{
			get { return _messagesSource; }
			set { SetValue(nameof(MessagesSource), _messagesSource != value, value, ref _messagesSource); }
		}

		/// <summary>
		/// The messages, the newest first.
		/// </summary>
		public NotifyChangeList<Message> Messages => _messages;

		/// <summary>
		/// When the messages were read last; the newer ones count as recent.
		/// </summary>
		public DateTime MessagesDateTime
		{
			get { return _messagesDateTime; }
			set
			{
				if (SetValue(nameof(MessagesDateTime), _messagesDateTime != value, value, ref _messagesDateTime))
				{
					UpdateRecentMessages();
				}
			}
		}

		/// <summary>
		/// How many messages are newer than <see cref="MessagesDateTime"/>.
		/// </summary>
		public int NumberOfRecentMessages
		{
			get { return _numberOfRecentMessages; }
			private set { SetValue(nameof(NumberOfRecentMessages), _numberOfRecentMessages != value, value, ref _numberOfRecentMessages); }
		}
		#endregion

		#region Methods
		/// <summary>
		/// Loads the messages of the current culture from <see cref="MessagesSource"/>.
		/// </summary>
		public async Task UpdateMessagesAsync()
		{
			if (_messagesSource == null)
			{
				return;
			}
			Message[] messages = await _messagesSource.LoadMessagesAsync(CultureInfo.CurrentUICulture);
			if (messages == null)
			{
				return;
			}
			_messages.Clear();
			_messages.Add(messages.OrderBy(m => m));
			UpdateRecentMessages();
		}

		/// <summary>
		/// Counts again the messages newer than <see cref="MessagesDateTime"/>.
		/// </summary>
		public void UpdateRecentMessages()
		{
			NumberOfRecentMessages = _messages.Count(m => m.Date > _messagesDateTime);
		}

		/// <summary>
		/// Marks the messages as read.
		/// </summary>
		public void SetMessagesDateTime()
		{
			MessagesDateTime = DateTime.Now;
		}

		protected override void InitCommands()
		{
			base.InitCommands();
			Commands.Add(SetMessagesDateTime, null, nameof(SetMessagesDateTime));
			Commands.Add<Uri>(uri => Documents?.ExecuteCommand("OpenRecent", uri), uri => IsEnabled && uri != null, "OpenRecent", LorsaRa.Common.Properties.Resources.UIDocumentsRecentMenuItem_Header);
		}

		public override void Clear()
		{
			_messages.Clear();
			RecentProjects = null;
			base.Clear();
		}
		#endregion
	}
}
