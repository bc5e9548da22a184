/*
 * Keeps the per-script view, audio and report settings and saves them to, or reads them from, a
 * plain text file at FilePath with one "Key:value" pair per line. SaveToFile writes only while
 * SettingsHaveChanged is set, and it builds the personal bookmark and note entries fresh from the
 * lines of AppData.Instance.script. LoadFromFile parses the same keys back into the fields and
 * stores the bookmark and note JSON as raw text without applying it. SetDefaults resets the values
 * and marks them dirty, so a later SaveToFile writes them even if nothing else changed. Selected
 * roles go to and from the file as one '~'-joined string.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Theatre
{
    /// <summary>
    /// Settings for a given script open in the app.  Note: each script has its own settings text
    /// </summary>
    public class ScriptSettings
    {
        /// <summary>
        /// Dirty flag that lets SaveToFile skip writing. In the code shown it is set only by the
        /// CurrentGroup setter, SetDefaults and a forced save, so assigning the public fields
        /// directly leaves it unchanged. A save or a load clears it.
        /// </summary>
        public bool SettingsHaveChanged = false;

        private int currentGroup = 0;
        public int CurrentGroup
        {
            get
            {
                return currentGroup;
            }
            set
            {
                // This only adds to the flag. Assigning the value already held leaves it as it
                // was, so earlier changes stay pending.
                SettingsHaveChanged = SettingsHaveChanged || (currentGroup != value);
                currentGroup = value;
            }
        }

        public string FilePath = "";
        /// <summary>
        /// Written to the file as one "SelectedRoles" entry, with the names joined by '~' through
        /// SelectedRoleListAsString.
        /// </summary>
        public List<string> selectedRoles = new List<string>();
        public int groupingMode;
        public string selectedColorFG;              // hilight color foreground
        public string selectedColorBG;              // hilight color background
        public int fontSizeStageDirections;
        public int fontSizeRole;
        public int fontSizeLine;
        public string roleSuffix;
        public int NumCueLinesToShow = 5;
        public bool LimitCueLines = false;
        public bool ShowRoleOnLeft;
        public string ViewDisplayType = "L";
        public bool HideDialog;
        public bool ShowLineNumbers = false;
        /// <summary>
        /// A value of -1 survives SetDefaults and SaveToFile, but LoadFromFile turns any negative
        /// value read back into 0.
        /// </summary>
        public int LastGoToLinePos = -1;

        /// <summary>
        /// Filled only by LoadFromFile from the file text. SaveToFile does not write this field; it
        /// serialises the bookmarks held on the script lines instead.
        /// </summary>
        public string PersonalBookmarksJson;
        public string PersonalNotesJson;

        public string AudioPlaybackType;
        public int AudioPlaybackSpeed;
        public bool AudioPlaybackCues;                  // Play audio 
        public bool AudioPlaybackSelectedRoles;         // Audio only when selected roles selected

        /// <summary>
        /// Stored as the raw text after the first colon. It must stay on a single line, because
        /// LoadFromFile reads one setting per line.
        /// </summary>
        public string PdfReportSettingsJSON;            // saves all the PDF Report settings
        public string OverrideHilightRole;              // these override the hilight's in the script if this is set.  It just makes it easier to see what you are editing
        public string OverrideHilightCue;              
  
        public ScriptSettings()
        {
            selectedRoles = new List<string>();
        }

        /// <summary>
        /// Writes every setting, even unchanged ones, overwriting the whole file. forceSave writes
        /// even when nothing is marked dirty, but an empty FilePath returns before forceSave is
        /// looked at, so nothing is written in that case.
        /// </summary>
        public void SaveToFile(bool forceSave = false)
        {
            if (FilePath == "")
                return;
            if ( forceSave )
                SettingsHaveChanged = true;
            if ( ! SettingsHaveChanged )
                return;

            // Keys are separated from values by the first ':' and lines are separated by '\n',
            // which matches how LoadFromFile splits them. Null string fields concatenate as
            // nothing, so for example "RoleSuffix:" is written with an empty value.
            string buf = "";

            buf += "GroupingMode:" + groupingMode.ToString();
            buf += "\nFontSizeDirection:" + fontSizeStageDirections.ToString();
            buf += "\nFontSizeRole:" + fontSizeRole.ToString();
            buf += "\nFontSizeLine:" + fontSizeLine.ToString();
            buf += "\nCurrentGroup:" + CurrentGroup.ToString();
            buf += "\nLastGoToLinePos:" + LastGoToLinePos.ToString();
            buf += "\nRoleOnLeft:" + ShowRoleOnLeft.ToString();
            buf += "\nHideDialog:" + HideDialog.ToString();
            buf += "\nOverrideHilightRole:" + OverrideHilightRole;
            buf += "\nOverrideHilightCue:" + OverrideHilightCue;
            buf += "\nViewDisplayType:" + ViewDisplayType;
            buf += "\nSelectedColorFG:" + selectedColorFG;
            buf += "\nSelectedColorBG:" + selectedColorBG;
            buf += "\nRoleSuffix:" + roleSuffix;
            buf += "\nSelectedRoles:" + SelectedRoleListAsString();
            buf += "\nShowLineNumbers:" + ShowLineNumbers.ToString();
            buf += "\nLimitCueLines:" + LimitCueLines.ToString();
            buf += "\nNumCueLinesToShow:" + NumCueLinesToShow.ToString();
            buf += "\nAudioPlaybackType:" + AudioPlaybackType;
            buf += "\nAudioPlaybackSpeed:" + AudioPlaybackSpeed.ToString();
            buf += "\nAudioPlaybackCues:" + AudioPlaybackCues.ToString();
            buf += "\nAudioPlaybackSelectedRoles:" + AudioPlaybackSelectedRoles.ToString();
            buf += "\nPdfReportSettingsJSON:" + PdfReportSettingsJSON;

            // An empty result means no line has personal data, so the key is left out completely
            // rather than written with an empty value.
            string personalBookmarks = getPrivateBookmarksJSON();
            if (personalBookmarks != "")
                buf += "\nPersonalBookmarks:" + personalBookmarks;
            string personalNotes = getPrivateNotesJSON();
            if (personalNotes != "")
                buf += "\nPersonalNotes:" + personalNotes;

            System.IO.File.WriteAllText(FilePath, buf);
            // Cleared only after the write completes. If WriteAllText throws, the settings stay
            // marked as changed.
            SettingsHaveChanged = false;
        }

        /// <summary>
        /// Walks every line of the currently loaded script and collects the Id and Note of each
        /// line whose Note is not empty. The result is serialised as a JSON array of
        /// IdStringValues, or "" when no line has a note.
        /// </summary>
        private string getPrivateNotesJSON()
        {
            AppData data = AppData.Instance;
            string retv = "";
            var l2 = new List<IdStringValues>();
            for (int i = 0; i < data.script.lines.Count; i++)
            {
                LineItem li = data.script.lines[i];
                if (li.Note != "")
                {
                    l2.Add(new IdStringValues(li.Id, li.Note));
                }
            }
            if (l2.Count > 0)
                retv = JsonConvert.SerializeObject(l2);
            return retv;
        }

        /// <summary>
        /// Same scan as the notes version, but a line is kept only when it is flagged
        /// PersonalBookmark and its Bookmark text is non-empty. Non-personal bookmarks are never
        /// written to this per-script file.
        /// </summary>
        private string getPrivateBookmarksJSON()
        {
            AppData data = AppData.Instance;
            string retv = "";
            var l2 = new List<IdStringValues>();
            for ( int i=0; i<data.script.lines.Count; i++)
            {
                LineItem li = data.script.lines[i];
                if (li.PersonalBookmark && li.Bookmark != "")
                {
                    l2.Add(new IdStringValues(li.Id, li.Bookmark));
                }
            }
            if (l2.Count > 0)
                retv = JsonConvert.SerializeObject(l2);
            return retv;
        }
        /// <summary>
        /// If the file is missing, nothing changes, including SettingsHaveChanged. Keys that are
        /// absent from the file keep whatever values the fields already hold, so callers can run
        /// SetDefaults first to fill the gaps.
        /// </summary>
        public void LoadFromFile()
        {
            if ( System.IO.File.Exists(FilePath))
            {
                string line;
                int lineNum = 0;
                char[] charSeparators = new char[] { ':' };

                using (StreamReader file = File.OpenText(FilePath))
                {
                    while (!file.EndOfStream)
                    {
                        lineNum++;
                        line = file.ReadLine();
                        if (line.Trim() == "")
                            continue;
                        // A limit of 2 splits on the first colon only, so values that contain
                        // colons, such as JSON, stay whole. For example,
                        // "PersonalNotes:[{\"a\":1}]" gives the key "PersonalNotes" and the full
                        // JSON as the value.
                        string[] sLine = line.Split(charSeparators, 2);
                        // Lines with no colon are skipped without error.
                        if (sLine.Length >= 2)  // a setting with a colon separator
                        {
                            // Matching is exact and case-sensitive. Unknown keys fall through the
                            // switch and are ignored.
                            switch (sLine[0])
                            {
                                case "CurrentGroup":
                                    // Setting this through the property marks the settings dirty,
                                    // but the flag is reset once the whole file has been read.
                                    CurrentGroup = Utils.IntFromString(sLine[1]);
                                    if (CurrentGroup < 0)
                                        CurrentGroup = 0;
                                    break;
                                case "LastGoToLinePos":
                                    if (sLine[1] == "")
                                        sLine[1] = "";
                                    LastGoToLinePos = Utils.IntFromString(sLine[1]);
                                    if (LastGoToLinePos < 0)
                                        LastGoToLinePos = 0;        // don't allow a null (-1) to get to the settings page or it crashes
                                    break;
                                case "GroupingMode":
                                    groupingMode = Utils.IntFromString(sLine[1]);
                                    break;
                                case "FontSizeDirection":
                                    fontSizeStageDirections = Utils.IntFromString(sLine[1]);
                                    break;
                                case "FontSizeRole":
                                    fontSizeRole = Utils.IntFromString(sLine[1]);
                                    break;
                                case "FontSizeLine":
                                    fontSizeLine = Utils.IntFromString(sLine[1]);
                                    break;
                                case "RoleOnLeft":
                                    // Unlike the other flags, this one is true for any value other
                                    // than exactly "False", so an empty value gives true. The
                                    // other booleans are true only for exactly "True".
                                    ShowRoleOnLeft = (sLine[1] == "False" ? false : true);
                                    break;
                                case "ViewDisplayType":
                                    ViewDisplayType = sLine[1];
                                    break;
                                case "OverrideHilightRole":
                                    OverrideHilightRole = sLine[1];
                                    break;
                                case "OverrideHilightCue":
                                    OverrideHilightCue = sLine[1];
                                    break;
                                case "HideDialog":
                                    HideDialog = (sLine[1] == "True" ? true : false);
                                    break;
                                case "SelectedColorFG":
                                    selectedColorFG = sLine[1];
                                    break;
                                case "SelectedColorBG":
                                    selectedColorBG = sLine[1];
                                    break;
                                case "PdfReportSettingsJSON":
                                    PdfReportSettingsJSON = sLine[1];
                                    break;
                                case "RoleSuffix":
                                    roleSuffix = sLine[1];
                                    break;
                                case "PersonalBookmarks":
                                    PersonalBookmarksJson = sLine[1];
                                    break;
                                case "PersonalNotes":
                                    PersonalNotesJson = sLine[1];
                                    break;
                                case "SelectedRoles":
                                    // When the stored string is blank, the current selectedRoles
                                    // list is left as it is rather than emptied.
                                    SetSelectedRolesFromString(sLine[1]);
                                    break;
                                case "ShowLineNumbers":
                                    ShowLineNumbers = (sLine[1] == "True" ? true : false);
                                    break;
                                case "NumCueLinesToShow":
                                    NumCueLinesToShow = Utils.IntFromString(sLine[1]);
                                    break;
                                case "LimitCueLines":
                                    LimitCueLines = (sLine[1] == "True" ? true : false);
                                    break;
                                case "AudioPlaybackType":
                                    AudioPlaybackType = sLine[1];
                                    break;
                                case "AudioPlaybackSpeed":
                                    AudioPlaybackSpeed = Utils.IntFromString(sLine[1]);
                                    break;
                                case "AudioPlaybackCues":
                                    AudioPlaybackCues = (sLine[1] == "True" ? true : false);
                                    break;
                                case "AudioPlaybackSelectedRoles":
                                    AudioPlaybackSelectedRoles = (sLine[1] == "True" ? true : false);
                                    break;

                            }
                        }   // if valid split
                    }   // while files
                }   // using file
                // Reset after parsing, because values loaded from disk are already saved.
                SettingsHaveChanged = false;
            }   // if forfile exists
        }

        /// <summary>
        /// Leaves FilePath untouched so the caller can still save to the same file.
        /// NumCueLinesToShow becomes 10 here, not the field initialiser's 5.
        /// </summary>
        public void SetDefaults()       // NOTE: Don't set filename
        {
            groupingMode = 3;
            selectedRoles.Clear();
            selectedColorFG = "Black";
            selectedColorBG = "Yellow";
            fontSizeStageDirections = 12;
            fontSizeRole = 12;
            fontSizeLine = 12;
            roleSuffix = ".";
            ShowRoleOnLeft = true;
            ViewDisplayType = "L";
            HideDialog = false;
            // Goes through the setter, so it may mark the settings dirty, though the flag is
            // forced to true at the end regardless.
            CurrentGroup = 0;
            LastGoToLinePos = -1;
            PersonalBookmarksJson = "";
            ShowLineNumbers = false;
            LimitCueLines = false;
            NumCueLinesToShow = 10;
            AudioPlaybackType = "None";
            AudioPlaybackSpeed = 100;
            AudioPlaybackCues = true;
            AudioPlaybackSelectedRoles = false;
            PdfReportSettingsJSON = "";
            OverrideHilightRole = "";
            OverrideHilightCue = "";
            selectedRoles.Clear();
            // Marks the defaults as unsaved so that the next SaveToFile writes them.
            SettingsHaveChanged = true;
        }

        /// <summary>
        /// Writes a readable dump of most settings to the console. Grouping mode, the last go-to
        /// position, overrides and the stored JSON values are not included.
        /// </summary>
        public void PrintToConsole()
        {
            string buf = "Script Settings" +
                            "\n Settings have Changed: " + (SettingsHaveChanged ? "True" : "False") +
                            "\n Color FG: " + selectedColorFG +
                            "\n Color BG: " + selectedColorBG +
                            "\n Font Directions: " + fontSizeStageDirections.ToString() +
                            "\n Font Role: " + fontSizeRole.ToString() +
                            "\n Font Line: " + fontSizeLine.ToString() +
                            "\n Role Suffix: " + roleSuffix +
                            "\n Role on Left: " + (ShowRoleOnLeft ? "True" : "False") +
                            "\n View Display Type: " + ViewDisplayType +
                            "\n Hide Dialog: " + (HideDialog ? "True" : "False") +
                            "\n Current Group: " + CurrentGroup.ToString() +
                            "\n Selected Roles: " + SelectedRoleListAsString() +
                            "\n ShowLineNumbers: " + (ShowLineNumbers ? "True" : "False") +
                            "\n LimitCueLines: " + (LimitCueLines ? "True" : "False") +
                            "\n NumCueLinesToShow: " + NumCueLinesToShow.ToString() +
                            "\n AudioPlaybackType: " + AudioPlaybackType +
                        "\n AudioPlaybackSpeed: " + AudioPlaybackSpeed.ToString() +
                        "\n AudioPlaybackCues: " + AudioPlaybackCues.ToString() +
                        "\n AudioPlaybackSelectedRoles: " + AudioPlaybackSelectedRoles.ToString() 
                        ;
            
            Console.WriteLine(buf);
        }


        /// <summary>
        /// The inverse of SelectedRoleListAsString. With a limit of 200, any text beyond the 199th
        /// '~' stays inside the last entry.
        /// </summary>
        public void SetSelectedRolesFromString(string roles)
        {
            char[] charSeparators = new char[] { '~' };
            // A blank string returns before Clear, so an empty selection read from the file does
            // not wipe roles already in the list.
            if (roles.Trim() == "")
                return;
            string[] sRoles = roles.Split(charSeparators, 200);
            selectedRoles.Clear();
            for (int i = 0; i < sRoles.Length; i++)
                selectedRoles.Add(sRoles[i]);
        }
        /// <summary>
        /// Joins the roles with '~' between them, so ["Hamlet","Ophelia"] becomes "Hamlet~Ophelia".
        /// An empty list gives "".
        /// </summary>
        public string SelectedRoleListAsString()
        {
            string buf = "";
            for (int i = 0; i < selectedRoles.Count; i++)
            {
                if (buf != "")
                    buf += "~";
                buf += selectedRoles[i];
            }
            return buf;
        }
    }
}
