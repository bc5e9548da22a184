/*
 * Holds the plain data types that the cloud and sync code exchanges as JSON, plus a keyed
 * observable collection for grouped lists. Most record types carry Posted, created and changed
 * stamps; CloudAccess sends rows whose Posted is "N" to the server. Constructors fill string
 * fields with "" and positional ints with -1 as "not set" values, so freshly made objects
 * serialize without nulls in those fields.
 */
using System;
using System.Collections.Generic;


namespace Theatre
{
	/// <summary>
	/// An ObservableCollection tagged with a group key, with OneItem keeping a representative
	/// element for the group.
	/// </summary>
	public class Grouping<K, T> : System.Collections.ObjectModel.ObservableCollection<T>
	{
		public K Key { get; private set; }

		public T OneItem { get; private set; }


		/// <summary>
		/// This form stores the item only as OneItem; the collection itself stays empty.
		/// </summary>
		public Grouping(K key, T item)
		{
			Key = key;
			OneItem = item;
		}


		/// <summary>
		/// Copies every item in order and keeps the first as OneItem; an empty sequence leaves
		/// OneItem at its default. Adding through Items raises no change notifications, which is
		/// fine during construction.
		/// </summary>
		public Grouping(K key, IEnumerable<T> items)
		{
			Key = key;
			int count = 0;
			foreach (var item in items)
			{
				if (count == 0)
					OneItem = item;
				this.Items.Add(item);
				count++;
			}
		}
	}

	//===================================================================================

	public class NameValuePair
	{
		public string Name = "";
		public string Value = "";

		public NameValuePair()
		{
		}

	}

	/// <summary>
	/// Controls a support upload in CloudAccess: SendPdfs and SendLogs filter files,
	/// SendCurrentScript with ScriptId limits which script folders are walked, and SupportInfo
	/// becomes an extra text file.
	/// </summary>
	public class SupportUploadOptions
	{
		public string ScriptId;
		public string SupportInfo;
		public bool SendLogs;
		public bool SendPdfs;
		public bool CompressFiles;
		public bool SendAllScripts;
		public bool SendCurrentScript;
	}

	public class CueType
	{
		public string Code;
		public string Description;

		public CueType(string code, string description)
		{
			Code = code;
			Description = description;
		}

	}
	public class MeetingNoteType
	{
		public string NoteType;
		public int Group;

		public MeetingNoteType(string type, int group)
		{
			NoteType = type;
			Group = group;
		}
	}

	public class QuickEditNotation
	{
		public string ButtonLabel;
		public string InsertText;
		public int Sequence;

		public QuickEditNotation(string buttonLabel, string insertText, int sequence)
		{
			ButtonLabel = buttonLabel;
			InsertText = insertText;
			Sequence = sequence;
		}
	}

	public class RehearsalQuickNote
	{
		public string Name;
		public string Note;

		public RehearsalQuickNote(string name, string note)
		{
			Name = name;
			Note = note;
		}
	}

	public class MasterOption
	{
		public string SettingType;
		public string SettingValue;

		public MasterOption()
		{
		}
	}

	/// <summary>
	/// A master-data contact; ContactId is text matched against a cast member's numeric ID turned
	/// into a string, and MyLinesUserId values of "" or "0" count as none.
	/// </summary>
	public class ContactInfo
	{
		public string Id;
		public string ContactId;
		public string MyLinesUserId;
		public string FirstName;
		public string LastName { get; set; }
		public string Cell;
		public string Address1;
		public string Address2;
		public string City;
		public string State;
		public string Zipcode;
		public string Country;
		public string MiscInfo;
		public string Bio;
		public string Email;
		public string Phone;
		public bool IsMyLinesUser;

		public string CreatedDTime;
		public string ChangedDTime;
		public string Posted;
		public string ChangedById;
		public string CreatedById;

		/// <summary>
		/// First letter of LastName in upper case, or "?" when it is empty, e.g. "smith" gives "S".
		/// </summary>
		public string NameGroup
		{
			get
			{
				if (this.LastName.Length == 0)
					return "?";
				else
					return this.LastName[0].ToString().ToUpper();
			}
		}

		public ContactInfo()
		{
			Id = null;
			FirstName = "";
			LastName = ""; 
			Cell = "";
			Address1 = "";
			Address2 = "";
			City = "";
			State = "";
			Zipcode = "";
			Country = "";
			Bio = "";
			Email = "";
			MyLinesUserId = "";
			Phone = "";
			ContactId = "";
		}

	}

	/// <summary>
	/// CloudAccess sends only events whose ProductionId equals the current script ID and whose
	/// Posted is "N".
	/// </summary>
	public class CalendarEvent
	{
		public int OwnerId;
		public int Id;
		public string ProductionId;
		public string EvtText;
		public string EvtDate;
		public string BeginTime;
		public string EndTime;
		public DateTime EvtDateDTime;
		public string IsSignin;
		public string SignInDescription;
		public string ChangedDTime;
		public string CreatedDTime;
		public string Posted;
		public string Deleted;

		public CalendarEvent()
		{
			EvtDate = "";
			BeginTime = "";
			EndTime = "";
			EvtText = "";
		}

	}

	/// <summary>
	/// StartPos, EndPos and SequenceId default to -1 and Length to 0, marking a segment not yet
	/// placed.
	/// </summary>
	public class BlockingSegment
	{
		public int StartPos;
		public int EndPos;
		public int Length;
		public int SequenceId;
		public string Text;
		public string Positions;
		public bool ItemChecked;

		public BlockingSegment()
		{
			StartPos = -1;
			EndPos = -1;
			Length = 0;
			Text = "";
			Positions = "";
			SequenceId = -1;
			ItemChecked = false;
		}

		/// <summary>
		/// SequenceId is printed first, e.g. sequence 3, positions 10 to 20, length 10, Positions
		/// "A", Text "hi" gives "3 - 10 20 Len: 10 Pos: [A] - text: [hi]" followed by two spaces.
		/// </summary>
		override public string ToString()
		{
			string ret = String.Format("{5} - {0} {1} Len: {2} Pos: [{3}] - text: [{4}]  ",
										StartPos, EndPos, Length, Positions, Text, SequenceId);
			return ret;
		}
	}

	public class BlockingItem
	{
		public int LineId;
		public int StagePos;
		public string Positions;
		public string Stage;
		public string Posted;
		public string Deleted;
		public string ChangedDTime;
		public string CreatedById;
		public string CreatedDTime;
		public string ChangedById;

		public BlockingItem()
		{
			Stage = "";
			StagePos = -1;
			Positions = "";
		}
	}

	public class PrivateScriptNote
	{
		public int LineId;
		public int StagePos;
		public string PrivateNote;
		public string Posted;
		public string Deleted;
		public string ChangedDTime;
		public string CreatedById;
		public string CreatedDTime;
		public string ChangedById;

		public PrivateScriptNote()
		{
			PrivateNote = "";
		}

	}



	public class TextMarker
	{
		public int CharPos;
		public string Type;
		public string Id;

		override public string ToString()
		{
			string ret = String.Format("pos: {0}, Type: {1} Id: {2}",
				CharPos, Type, Id);
			return ret;
		}
	}

	public class Avatar
	{
		public string Name;
		public int X;
		public int Y;

		public Avatar(string name, int x, int y)
		{
			Name = name;
			X = x;
			Y = y;
		}
	}

	public class TechCue
	{
		public int LineId;
		public int CharPos;
		public string CueLineId;
		public string Details;
		public string Deleted;
		public string Posted;
		public string CreatedDTime;
		public string CreatedById;
		public string ChangedDTime;
		public string ChangedById;

		/// <summary>
		/// Posted starts as "", so a new cue is left out of the unposted-row filter until Posted is
		/// set to "N".
		/// </summary>
		public TechCue()
		{
			LineId = -1;
			CharPos = -1;
			CueLineId = "";
			Details = "";
			Deleted = "";
			CreatedDTime = "";
			CreatedById = "";
			ChangedDTime = "";
			ChangedById = "";
			Posted = "";
		}

	}

	public class RehearsalEvent
	{
		public int xId;
		public int RehNum;
		public string Name;
		public string CreatedDTime;

		public RehearsalEvent()
		{
		}
	}
	public class RehearsalNote
	{
		public int Id;
		public int RehNum;
		public int LineId;
		public string Type;
		public string Note;
		public List<string> RoleList;
		public string Posted;
		public string ChangedById;
		public string CreatedById;
		public string CreatedDTime;
		public string ChangedDTime;

		/// <summary>
		/// Ids and positions start at -1 and RoleList is created empty, so callers can add roles
		/// without a null check.
		/// </summary>
		public RehearsalNote()
		{
			RehNum = -1;
			LineId = -1;
			Id = -1;
			Note = "";
			RoleList = new List<string>();
		}

	}
	public class MeetingEvent
	{
		public int MeetingNum;
		public string Name;
		public string CreatedDTime;
		public string CreatedById;
		public string Posted;

		public MeetingEvent()
		{
		}
	}

	public class MeetingItem
	{
		public int Id;
		public int MeetingNum;
		public int GroupNum;
		public string Type;
		public string Note;
		public string Posted;
		public string ChangedById;
		public string CreatedById;
		public string CreatedDTime;
		public string ChangedDTime;

		/// <summary>
		/// MeetingNum and Id start at -1 until the note is assigned to a meeting and numbered.
		/// </summary>
		public MeetingItem()
		{
			MeetingNum = -1;
			Id = -1;
			Note = "";
			CreatedDTime = "";
		}

	}
}
