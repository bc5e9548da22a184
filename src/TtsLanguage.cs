/*
 * Plain data types: text-to-speech language entries, scenes as position ranges, roles with voice
 * settings, lines with their cues and blocking, page groups, bookmarks and id/text pairs. Only
 * Role notifies listeners, and it does so only for its Avatar property; every other member is a
 * bare field or auto-property.
 */
using System;
using System.Collections.Generic;

using System.Runtime.CompilerServices;
using System.ComponentModel;


namespace Theatre
{
public class TtsLanguage
	{
		public string Language;
		public string LanguageName;
		public string SpeakerName;
		public string iOsId;
		public string DisplayValue;
		public int SortedPos;

		/// <summary>
		/// SortedPos starts at 0, and DisplayValue is left null.
		/// </summary>
		public TtsLanguage(string lang, string name, string speakerName="", string iosId="")
		{
			Language = lang;
			LanguageName = name;
			SpeakerName = speakerName;
			iOsId = iosId;
			SortedPos = 0;
		}


	}
	public class Scene
	{
		public string Title;
		public int FirstPos;
		public int LastPos;
		/// <summary>
		/// FirstPos 3, LastPos 10 and Title "Act 1" format as "3 - 10 : Act 1".
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0} - {1} : {2}", FirstPos, LastPos, Title);
		}

	}

	public class Role:  INotifyPropertyChanged
	{
	#region INotifyPropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// The handler is copied to a local so that removing a subscriber between the null check
		/// and the call cannot cause a null invocation. CallerMemberName supplies the calling
		/// property's name.
		/// </summary>
		void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			var handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	#endregion


		public string name { get; set; }
		public string CharType { get; set; }
		public int lineCnt { get; set; }
		public int wordCnt { get; set; }
		public double VoicePitch { get; set; }
		public string VoiceLanguage { get; set; }
		public string VoiceName { get; set; }
		public double VoiceSpeed { get; set; }
		private string _avatar = "";
		public string Avatar
		{
			get { return _avatar; }
			set
			{
				// The incoming value is compared before trimming: with "a.png" stored, setting
				// "a.png " still counts as a change, stores "a.png", sets AvatarChanged and raises
				// PropertyChanged.
				if (_avatar != value)
				{
					_avatar = value.Trim();
					AvatarChanged = true;
					OnPropertyChanged();
				}
			}
		}

		public bool AvatarChanged;// is set when a new avatar is assigned in the script mgmt changecharacter page.
		/// <summary>
		/// Voice defaults are chosen per platform when the object is created. VoiceName and
		/// CharType start empty, while name stays null.
		/// </summary>
		public Role()
		{
			VoicePitch = 1.0;
			if (Xamarin.Forms.Device.OS == Xamarin.Forms.TargetPlatform.iOS)
			{
				// iOS = 50%, others = 1
				VoiceSpeed =  .5;
			}
			else
			{
				VoiceSpeed = 1;
			}

			if (Xamarin.Forms.Device.OS == Xamarin.Forms.TargetPlatform.Android)
			{
				// Android = en, others = en-US
				VoiceLanguage = "en";
			}
			else
			{
				VoiceLanguage = "en-US";
			}
			VoiceName = "";

			CharType = "";
		}
	}
	public class LineItem
	{
		public int Id;
		public int Column;
		public int Pos;
		public float SequenceNum;
		public string LineType;
		public int StagePos;
		public string AltRoles;
		public string Bookmark;
		public string PageNum;
		public string Misc;
		public List<string> Characters;
		public bool Selected;
		public bool PersonalBookmark;
		public int NumCuesBeforeSelected;
		public int ScenePos;
		public string Note;
		public List<TechCue>  TechCues;
		public string OverrideHilight = "";
		public BlockingItem Blocking;
		public List<LineItem> BlockSegments;
		public string SegmentPositions;
		public int SegNum;

		public string Character { get; set; }
		public string Line { get; set; }

		/// <summary>
		/// Copies only position and identity fields. Line, Characters, TechCues, Blocking, notes
		/// and bookmarks are not copied and keep their constructor defaults, so Line and Characters
		/// are null in the copy.
		/// </summary>
		public static LineItem CreateLineFromLine(LineItem src)
		{
			LineItem li = new LineItem();
			li.Id = src.Id;
			li.Column = src.Column;
			li.Pos = src.Pos;
			li.SequenceNum = src.SequenceNum;
			li.LineType = src.LineType;
			li.StagePos = src.StagePos;
			li.ScenePos = src.ScenePos;
			li.Character = src.Character;
			return li;
		}
		/// <summary>
		/// Column, Id, StagePos and SegNum start at -1 rather than 0. TechCues, Blocking and
		/// BlockSegments start null and must be created before use.
		/// </summary>
		public LineItem()
		{
			PersonalBookmark = false;
			Note = "";
			NumCuesBeforeSelected = 0;
			PageNum = "";
			Column = -1;
			Id = -1;
			StagePos = -1;
			TechCues = null;
			Blocking = null;
			BlockSegments = null;
			SegNum = -1;
			SegmentPositions = "";
			Misc = "";
		}
	}
	public class Group
	{
		public int firstPos;
		public int lastPos;
		public string PageNum;
		public string html;
	}
	public class Bookmark
	{
		public string Name;
		public int Pos;
		public int Id;
		public int Group;
		public bool Personal;
		public Bookmark(string name, int id, int pos, bool personal)
		{
			Name = name;
			Id = id;
			Pos = pos;
			Personal = personal;
		}

	}
	public class IdStringValues
	{
		public int Id;
		public string Value;

		public IdStringValues(int id,string val)
		{
			Id = id;
			Value = val;
		}
	}
}
