/*
 * Defines plain records for props, to-do items, avatars and per-user edit capabilities, plus a
 * change-tracking CastMember that raises property notifications. HtmlBuilder produces the CSS,
 * JavaScript and table HTML that a web view uses to show script lines. It reads script lines, cues
 * and private notes from the shared AppData instance. GetTableCssForLines and the Js* methods
 * return style and script text for the page. GetTableHtmlForLines walks a range of lines and calls
 * FormatSingleLine for each row or blocking segment, and cue tables go through FormatLineWithCues.
 * The emitted click handlers report the clicked element id through Native('RowHtmlPressed', id).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

using Xamarin.Forms;
using Plugin.Settings;
using Java.IO;

namespace Theatre  {
  #region Classes 

  /// <summary>
  /// A prop record held in public fields. Only the constructor gives defaults, and the fields it
  /// does not set (Posted and the created/changed stamps) stay null.
  /// </summary>
  public class PropItem {
    public int Id;
    public int Quantity;
    public string Name;
    public string Type;
    public string Scenes;
    public string HomeLocation;
    public string Get;
    public string Buy;
    public string Make;
    public string Completed;
    public string Comment;
    public string Posted;
    public string CreatedDTime;
    public string CreatedById;
    public string ChangedDTime;
    public string ChangedById;
    /// <summary>
    /// A new prop has Id -1, a quantity of 1 and Scenes "All". The other listed text fields start
    /// empty.
    /// </summary>
    public PropItem() {
      Id = -1;
      Quantity = 1;
      Name = "";
      Type = "";
      Scenes = "All";
      HomeLocation = "";
      Get = "";
      Buy = "";
      Make = "";
      Completed = "";
      Comment = "";
      }
    /// <summary>
    /// The grouping key is the first character of Name in upper case, so "lamp" gives "L". An empty
    /// name gives "?".
    /// </summary>
    public string PropGroup {
      get {
        if (Name.Length == 0) {
          return "?";
          }
        return Name[0].ToString().ToUpper();
        }
      }
    }


  /// <summary>
  /// Each setter except MemberName sets DataChanged and raises PropertyChanged, but only when the
  /// value actually differs. Setting the same value twice raises nothing.
  /// </summary>
  public class CastMember : System.ComponentModel.INotifyPropertyChanged {
    /// <summary>
    /// Set by the setters and never cleared in this class. The constructor assigns through the
    /// setters, and those values differ from the field defaults (for example, null becomes ""), so
    /// a newly built member already has DataChanged true.
    /// </summary>
    public bool DataChanged;
    string _role;
    int _contactId;
    int _id;
    bool _isCastMember;
    bool _isCrewMember;
    bool _isSignIn;
    bool _isDeleted;
    string _memberName;
    public string SortName;
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// The contact list reference is taken from AppData.Instance.Master at construction. AppData
    /// must therefore be set up before any CastMember is created.
    /// </summary>
    List<ContactInfo> _contacts;
    MasterData _md;

    public CastMember () {
      Role = "";
      ContactId = -1;
      Id = -1;
      IsCastMember = true;
      IsCrewMember = false;
      IsSignIn = true;
      IsDeleted = false;
      MemberName = "";
      SortName = "";
      _md = AppData.Instance.Master;
      _contacts = _md.Contacts;
      }
    public string Role {
      get { 
        return _role;
        }
      set {
        if (_role != value) {
          _role = value;
          DataChanged = true;
          OnPropertyChanged("Role");
          }
        }
      }
    public int ContactId {
      get { 
        return _contactId;
        }
      set {
        if (_contactId != value) {
          _contactId = value;
          DataChanged = true;
          OnPropertyChanged("ContactId");
          }
        }
      }
    /// <summary>
    /// Unlike the other properties, this uses an ordinal string comparison and does not set
    /// DataChanged. Renaming alone does not mark the member as changed.
    /// </summary>
    public string MemberName {
      get {
        return _memberName;
        }
      set {
        if (! value.Equals(_memberName, StringComparison.Ordinal)) {
          _memberName = value;
          OnPropertyChanged("MemberName");
          }
        }
      }
    public int Id {
      get {
        return _id;
        }
      set {
        if (_id != value) {
          _id = value;
          DataChanged = true;
          OnPropertyChanged("Id");
          }
        }
      }
    public bool IsCastMember {
      get {
        return _isCastMember;
        }
      set {
        if (_isCastMember != value) {
          _isCastMember = value;
          DataChanged = true;
          OnPropertyChanged("IsCastMember");
          }
        }
      }
    public bool IsCrewMember {
      get {
        return _isCrewMember;
        }
      set {
        if (_isCrewMember != value) {
          _isCrewMember = value;
          DataChanged = true;
          OnPropertyChanged("IsCrewMember");
          }
        }
      }
    public bool IsSignIn {
      get {
        return _isSignIn;
        }
      set {
        if (_isSignIn != value) {
          _isSignIn = value;
          DataChanged = true;
          OnPropertyChanged("IsSignIn");
          }
        }
      }
    public bool IsDeleted {
      get {
        return _isDeleted;
        }
      set {
        if (_isDeleted != value) {
          _isDeleted = value;
          DataChanged = true;
          OnPropertyChanged("IsDeleted");
          }
        }
      }
    /// <summary>
    /// The handler is copied to a local first, so a subscriber removed between the null check and
    /// the call cannot cause a null invoke. Every caller here passes the property name explicitly.
    /// </summary>
    void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) {
      System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null) {
        handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
      }
    /// <summary>
    /// ContactInfo keeps ContactId as a string, so the int is converted before matching (42 matches
    /// "42"). When no contact matches, the result names the id instead of a person.
    /// </summary>
    private string GetContactName(int contactId) {
      string s = "";
      ContactInfo ci = _contacts.Find(x => x.ContactId == contactId.ToString());
      if (ci == null) {
        s = "Unknown Contact: " + contactId.ToString();
        }
      else {
        s = ci.FirstName + " " + ci.LastName;
        }
      return s;
      }
    }

  /// <summary>
  /// A to-do record. Only Note is given a default (empty); every other string field starts as null.
  /// </summary>
  public class ToDoItem {
    public int Id;
    public string CreatedById;
    public string ChangedById;
    public string ChangedByIdSub;
    public string ResponsibleId;
    public string ResponsibleName;
    public string Note;
    public string Completed;
    public string Posted;
    public string Category;
    public string CreatedDTime;
    public string ChangedDTime;
    public string CompletedDTime;
    public string RequiredDTime;
    public ToDoItem() {
      Note = "";
      }
    }

  public class AvatarItem {
    public string Name;
    public string Role;
    public AvatarItem() {
      }
    }

  /// <summary>
  /// Each capability is held as a string code. A new user gets "W" in every one of them.
  /// </summary>
  public class ProductionUser {
    public string UserId;
    public string EditToDo;
    public string EditMeetingNotes;
    public string EditProdCalendar;
    public string EditCastCrew;
    public string EditProps;
    public string EditAvatars;
    public string EditBlocking;
    public string EditRehNotes;
    public string EditCues;
    public string EditScript;
    public string EditStageProUsers;
    public string EditMasterCalendar;
    public ProductionUser() {
      SetAllCapabilities("W");
      }
    /// <summary>
    /// Writes the same code into all twelve capability fields.
    /// </summary>
    public void SetAllCapabilities(string cap) {
      EditToDo = cap;
      EditMeetingNotes = cap;
      EditProdCalendar = cap;
      EditCastCrew = cap;
      EditProps = cap;
      EditAvatars = cap;
      EditBlocking = cap;
      EditRehNotes = cap;
      EditCues = cap;
      EditScript = cap;
      EditStageProUsers = cap;
      EditMasterCalendar = cap;
      }
    }
  #endregion
  #region ===========================HtmlBuilder=======================================
  /// <summary>
  /// Script and Performance are read from AppData once, at construction. Replacing them on AppData
  /// later is not seen by an existing builder.
  /// </summary>
  public class HtmlBuilder {
    AppData Ad = AppData.Instance;
    Script Sd;
    ProductionData Pd;
    /// <summary>
    /// Width attributes for the first row's cells. GetTableHtmlForLines fills them for cue tables,
    /// and FormatSingleLine clears them after the row with curRow 0, so only the first row carries
    /// explicit widths.
    /// </summary>
    string[] ColWidthStrings = { "", "", "", "", "", "", "", "" };
    /// <summary>
    /// Set on every GetTableHtmlForLines call and read by FormatSingleLine to decide whether a page
    /// tag goes into the number cell.
    /// </summary>
    bool ShowPageNumInId = false;
    public HtmlBuilder() {
      Sd = Ad.script;
      Pd = Ad.Performance;
      }
    /// <summary>
    /// Emits global selection state and the rowClick, SelectRow and ShowAndSelectLine functions.
    /// For table type "BL" highlighting colours only the first two cells; every other type colours
    /// the whole row.
    /// </summary>
    public string JsRowSelectFunctions(string tableType) {
      StringBuilder sb = new StringBuilder();
      sb.AppendLine("var curRowId = '',");
      sb.AppendLine(" selBgColor ='#EFEEC9',");
      sb.AppendLine(" unselBgColor ='#FFFFFF',");
      sb.AppendLine(" curSelSegment = null,");
      sb.AppendLine(" curSelRow=null;");
      sb.AppendLine(" segmentPressed=false;");
      // On Android, text selection and the context menu are blocked with handlers that return
      // false. Other platforms use WebKit style properties instead.
      if (Device.OS == TargetPlatform.Android) {
        sb.AppendLine("document.body.oncontextmenu = returnFalse;");
        sb.AppendLine("document.body.onselectstart = returnFalse;");
        sb.AppendLine("function returnFalse() "); 
        sb.AppendLine("{ ");
        sb.AppendLine("  return false;");
        sb.AppendLine("  }");
        }
      else {
        sb.AppendLine("document.documentElement.style.webkitUserSelect='none'; ");
        sb.AppendLine("document.documentElement.style.webkitTouchCallout='none'; ");
        }
      // segClick sets segmentPressed. The segment span sits inside the row, so the click bubbles
      // up to the row's onClick. That call clears the flag and returns, so the host receives a
      // single Native call per tap.
      sb.AppendLine("function rowClick(el) {");
      sb.AppendLine("  if (segmentPressed) {");
      sb.AppendLine("    segmentPressed = false;");
      sb.AppendLine("    return;");
      sb.AppendLine("  }");
      sb.AppendLine("  SelectRow(el);");
      sb.AppendLine("  Native('RowHtmlPressed', el.id);");
      sb.AppendLine(" }");
      sb.AppendLine("function SelectRow(elem) { ");
      sb.AppendLine("  if (curSelSegment != null) {");
      sb.AppendLine("    curSelSegment.classList.remove('SelectedSegment');");
      sb.AppendLine("    curSelSegment = null;");
      sb.AppendLine("    }");
      sb.AppendLine("  if (curSelRow != null) {");
      if (tableType == "BL") {
        sb.AppendLine("    curSelRow.cells[0].bgColor = unselBgColor;");
        sb.AppendLine("    curSelRow.cells[1].bgColor = unselBgColor;");
        }
      else {
        sb.AppendLine("    curSelRow.bgColor = unselBgColor;");
        }
      sb.AppendLine("    }");
      sb.AppendLine("  curSelRow = elem;");
      if (tableType == "BL") {
        sb.AppendLine("  curSelRow.cells[0].bgColor = selBgColor;");
        sb.AppendLine("  curSelRow.cells[1].bgColor = selBgColor;");
        }
      else {
        sb.AppendLine("  curSelRow.bgColor = selBgColor;");
        }
      sb.AppendLine(" }");
      // With simulateClick true the line is selected through rowClick, which also notifies the
      // host. Otherwise it is only highlighted.
      sb.AppendLine("function ShowAndSelectLine(id, simulateClick) {");
      sb.AppendLine("   var el  = document.getElementById(id);");
      sb.AppendLine("   el.scrollIntoView();");
      sb.AppendLine("   if (simulateClick) {");
      sb.AppendLine("     rowClick(el);");
      sb.AppendLine("   } else {");
      sb.AppendLine("     SelectRow(el);");
      sb.AppendLine("  }");
      sb.AppendLine("}");

      return sb.ToString();
      }

    /// <summary>
    /// ChangeColumnHtml replaces one cell's inner HTML by column index and does nothing if the row
    /// id is absent. segClick selects the span's grandparent (span, then td, then tr) as the row.
    /// </summary>
    public string JsChangeTableCellData() {
      StringBuilder sb = new StringBuilder();
      sb.AppendLine("function ChangeColumnHtml(id, column , html) { ");
      sb.AppendLine("  var rowToChange = document.getElementById(id);");
      sb.AppendLine("  if (rowToChange) {");
      sb.AppendLine("    rowToChange.cells[column].innerHTML = html;");
      sb.AppendLine("  }");
      sb.AppendLine("}");

      sb.AppendLine("function segClick(el) {");
      sb.AppendLine("  SelectRow(el.parentElement.parentElement);");
      sb.AppendLine("  curSelSegment = el;");
      sb.AppendLine("  curSelSegment.classList.add('SelectedSegment');");
      sb.AppendLine("  segmentPressed = true;");
      sb.AppendLine("  Native('RowHtmlPressed', el.id);");
      sb.AppendLine(" }");

      // Toggles the HasBlocking class that GetTableCssForLines styles blue for "BL" tables.
      sb.AppendLine("function ShowAsBlocking(rowId,showIt) {");
      sb.AppendLine("  var row = document.getElementById(rowId);");
      sb.AppendLine("  if (showIt) {");
      sb.AppendLine("    row.classList.add('HasBlocking');  ");
      sb.AppendLine("  } else {");
      sb.AppendLine("    row.classList.remove('HasBlocking');  ");
      sb.AppendLine("  }");
      sb.AppendLine("}");

      return sb.ToString();
      }

    /// <summary>
    /// Uses the 'ScriptTable' id that GetTableHtmlForLines gives the table. The toggled class is
    /// styled to remove cell borders.
    /// </summary>
    public string JsMakeGridLinesVisible() { 
      StringBuilder sb = new StringBuilder();
      sb.AppendLine("function ShowGrid(showIt) {");
      sb.AppendLine("  var table = document.getElementById('ScriptTable');");
      sb.AppendLine("  if (showIt) {");
      sb.AppendLine("     table.classList.remove('HideTableLines');  ");
      sb.AppendLine("  } else {");
      sb.AppendLine("     table.classList.add('HideTableLines');  ");
      sb.AppendLine("  }");
      sb.AppendLine("}");
      return sb.ToString();
      }

    /// <summary>
    /// The class name is built as HideTableColumn_ plus the number. It only has an effect for
    /// columns 1 to numColsToHide, which GetTableCssForLines generated.
    /// </summary>
    public string JsShowHideColumn() {
      StringBuilder sb = new StringBuilder();
      sb.AppendLine("function ShowTableColumn( colNo, showIt) {");
      sb.AppendLine("  var table = document.getElementById('ScriptTable');");
      sb.AppendLine("  var className = 'HideTableColumn_' + colNo;");
      sb.AppendLine("  if (showIt) {");
      sb.AppendLine("     table.classList.remove(className);  ");
      sb.AppendLine("  } else {");
      sb.AppendLine("     table.classList.add(className);  ");
      sb.AppendLine("  }");
      sb.AppendLine("}");
                 
      return sb.ToString();
      }

    public string GetTableCssForLines(int numColsToHide, string tableType) {
      StringBuilder sb = new StringBuilder();
      sb.AppendLine("<style type='text/css'>");
      sb.AppendLine(".GROUP {");
      sb.AppendLine("font-family: Verdana;");
      sb.AppendLine("color: black;");
      sb.AppendLine("}");

      sb.AppendLine("#ScriptTable{");
      sb.AppendLine("border-color: black;");
      sb.AppendLine("border: 0px solid black;");
      sb.AppendLine("}");

      sb.AppendLine("section {");
      sb.AppendLine("border: 1px solid black;");
      sb.AppendLine("}");

      sb.AppendLine("#ScriptTable td    {");
      sb.AppendLine("  vertical-align: top;");
      sb.AppendLine("  border-color: #888888;");
      sb.AppendLine("  border-style:solid;");
      sb.AppendLine("  border-top:0px;");
      sb.AppendLine("  border-right:0px;");
      sb.AppendLine("}");

      sb.AppendLine(".HideTableLines  td {");
      sb.AppendLine("  border-width:0px;");
      sb.AppendLine("}");

      sb.AppendLine(".HideTableLines  td {");
      sb.AppendLine("  border-width:0px;");
      sb.AppendLine("}");

      // Indentation grows 30px for each column level past the first: column 2 gets 30px, 3 gets
      // 60px, 4 gets 90px. FormatSingleLine adds no class for column 1.
      sb.AppendLine(".COL_2  {");
      sb.AppendLine("  padding-left:30px;");
      sb.AppendLine("}");

      sb.AppendLine(".COL_3  {");
      sb.AppendLine("  padding-left:60px;");
      sb.AppendLine("}");
      
      sb.AppendLine(".COL_4  {");
      sb.AppendLine("  padding-left:90px;");
      sb.AppendLine("}");

      // Classes used by blocking tables: rows with blocking, faded repeat segments, private notes,
      // page tags, shaded alternate segments and the selected segment.
      if (tableType == "BL") {
        sb.AppendLine(".HasBlocking {");
        sb.AppendLine("color: blue;");
        sb.AppendLine("}");

        sb.AppendLine(".DupSegment {");
        sb.AppendLine("opacity: 0.15;");
        sb.AppendLine("}");

        sb.AppendLine(".PrivateNote {");
        sb.AppendLine("color: red;");
        sb.AppendLine("}");

        sb.AppendLine(".PageNum {");
        sb.AppendLine("color: red;");
        sb.AppendLine("}");

        sb.AppendLine(".EvenSeg {");
        sb.AppendLine("  background-color: #DDDDDD; ");
        sb.AppendLine("}");

        sb.AppendLine(".SelectedSegment {");
        sb.AppendLine("   color : red;");
        sb.AppendLine("}");
        }

      // One rule per hideable column. For example, numColsToHide 3 yields HideTableColumn_1 to _3,
      // each hiding the nth td in every row once that class is on the table.
      for (int col = 1; col <= numColsToHide; col++) {
        sb.AppendLine(string.Format ( ".HideTableColumn_{0} td:nth-of-type({0}) ", col) + "{");
        sb.AppendLine("  display: none;");
        sb.AppendLine("}");
        }

      // Cue markers and cue descriptions alternate between set 1 and set 2 by the cue's index in
      // FormatLineWithCues.
      if (tableType == "CE" || tableType == "CS") {
        sb.AppendLine(".CueHilite_1  {");
        sb.AppendLine("  background-color: yellow; ");
        sb.AppendLine("}");

        sb.AppendLine(".CueHilite_2  {");
        sb.AppendLine("  background-color: aqua; ");
        sb.AppendLine("}");

        sb.AppendLine(".CueColor_1  {");
        sb.AppendLine("  color: red; ");
        sb.AppendLine("  font-weight: 900; ");
        sb.AppendLine("}");

        sb.AppendLine(".CueColor_2  {");
        sb.AppendLine("  color: blue; ");
        sb.AppendLine("  font-weight: 900; ");
        sb.AppendLine("}");
        }

      sb.AppendLine("</style>");
      return sb.ToString();
      }
   
    /// <summary>
    /// first and last are inclusive indices into the script's lines. Cue tables get fixed
    /// percentage widths first: CS uses 5/15/50/30 and CE uses 5/15/80. These widths are then
    /// consumed by the first formatted row.
    /// </summary>
    public string GetTableHtmlForLines(int first
                                                              , int last
                                                              , string tableType
                                                              , bool showGrid=true
                                                              , bool showCol1=true
                                                              , bool showPrivateNote = false
                                                              , bool showPageNumInId=false
                                                              ) {
      ShowPageNumInId = showPageNumInId;
      if (tableType == "CS") {
        ColWidthStrings[0] = " width='5%' ";
        ColWidthStrings[1] = " width='15%' ";
        ColWidthStrings[2] = " width='50%' ";
        ColWidthStrings[3] = " width='30%' ";
        }
      if (tableType == "CE") {
        ColWidthStrings[0] = " width='5%' ";
        ColWidthStrings[1] = " width='15%' ";
        ColWidthStrings[2] = " width='80%' ";
        }

      StringBuilder sb = new StringBuilder();
      sb.AppendLine("<section>");

      string cl = "";
      // Grid lines and column 1 can start hidden by putting the same classes that ShowGrid and
      // ShowTableColumn toggle directly on the table.
      if (! showGrid) {
        cl += "HideTableLines ";
        }
      if (!showCol1) {
        cl += "HideTableColumn_1 ";
        }
      if (cl != "") {
        cl = "class='" + cl + "' ";
        }
      sb.AppendLine("<table " + cl + " id='ScriptTable' border='1' cellpadding='3' cellspacing='0' >");
      int i, ns;
      LineItem l;
      // A zero-based count of script lines written, passed as curRow so the width attributes are
      // cleared after the first line.
      int n = -1;
      string s;
      for (i = first; i <= last; i++) {
        n++;
        l = Sd.lines[i];
        // In blocking tables a line with segments becomes one row per segment, numbered from 1.
        // Only the last segment's row gets the private note.
        if (tableType == "BL" && l.BlockSegments != null) {
          ns = 1;
          foreach (LineItem seg in l.BlockSegments) {
            s = FormatSingleLine(seg, i, tableType, n, ns, showPrivateNote && ns == l.BlockSegments.Count, false);
            sb.AppendLine(s);
            ns++;
            }
          }
        else {
          // segNum 0 marks an unsegmented row, so no id suffix and no fading.
          s = FormatSingleLine(l, i, tableType, n, 0, showPrivateNote, false);
          sb.AppendLine(s);
          }
        }
      sb.AppendLine("</table>");
      sb.AppendLine("</section>");
      return sb.ToString();
      }

    /// <summary>
    /// The note is HTML-encoded, put in brackets and placed on a new line in red.
    /// </summary>
    string FormatPrivateNote(string txt) {
      string s = "<br><span class='PrivateNote'>[" + HtmlText(txt) + "]</span>";
      return s;
      }

    /// <summary>
    /// WebUtility.HtmlEncode escapes characters such as &lt;, &gt; and &amp;, so script text cannot
    /// inject markup into the page.
    /// </summary>
    private static string HtmlText(string txt) {
      return System.Net.WebUtility.HtmlEncode(txt);
      }

    /// <summary>
    /// Builds one tr for a script line. The row id is r_ plus rowPos and an optional segment
    /// suffix, and that id is what the JavaScript handlers send back to the host.
    /// </summary>
    public string FormatSingleLine(LineItem li
                                                          , int rowPos
                                                          , string tableType
                                                          , int curRow
                                                          , int segNum
                                                          , bool showPrivateNote
                                                          , bool getOnlyDialogCell) { 
      StringBuilder sb = new StringBuilder();
      bool hasBlocking = false;
      string colText, cssColClass, onClickString, modifiedLine;
      cssColClass = "";
      string cl = "";
      string ps1 = "";
      string ps2 = "";
      string pageTag = "";
      if (tableType == "BL") {
        if (segNum > 0) {
          cl = "." + segNum.ToString();
          if (segNum > 1)   {
            ps1 = "<span class='DupSegment'> ";
            ps2 = "</span>";
            }
          if (li.SegmentPositions != "") {
            hasBlocking = true;
            }
          }
        else if (li.Blocking != null) {
          hasBlocking = true;
          }
        if (hasBlocking) {
          cssColClass = "class='HasBlocking'";
          }
        }

        onClickString= "onClick='rowClick(this);'";
      sb.AppendFormat("<tr id='r_{0}{3}' {1} {2}>\n", rowPos, cssColClass, onClickString, cl);
      // Only lines of type "L" show a character name. The other line types leave that cell blank.
      colText = li.LineType == "L" ? HtmlText(li.Character) : "";
      modifiedLine = HtmlText(li.Line);
      string cueText = "";
      // For cue tables the cue formatter returns its own encoded text, which replaces the value
      // above so the line is not encoded twice.
      if (tableType == "CS" || tableType == "CE") {
        FormatLineWithCues(li, tableType, "html", null, null, out modifiedLine, out cueText);
        }

          cssColClass = "";
          if (li.Column > 1) {
            cssColClass = " class='COL_" + li.Column.ToString() + "' ";
            }
        // Newlines become <br> after encoding, so the inserted tags are not escaped.
        modifiedLine = modifiedLine.Replace("\n", "<br>");
        if (li.Id == 4) {
          System.Console.WriteLine("Line 4");
          }
        // The private note comes from the performance data by line id. An empty note adds nothing.
        if (showPrivateNote) {
          string pns = Pd.GetPrivateScriptNote(li.Id);
          if (pns != "") {
            modifiedLine += FormatPrivateNote(pns);
            }
          }

        // Returns only the dialog cell's inner HTML. Returning here also skips the width reset
        // below.
        if (getOnlyDialogCell) {
          return modifiedLine;
          }

        pageTag = "";
    if (ShowPageNumInId && li.PageNum.Trim() != "") {
      pageTag = "<br><span class='PageNum'>p&nbsp;" + HtmlText(li.PageNum) +"</span>";
      }
    // The first cell shows the 1-based line number, then the optional page tag, then the segment
    // suffix. Line index 12, segment 2, shows 13 and ".2".
    sb.AppendFormat("<td{0}>{3}{1}{5}{2}{4}</td>\n", ColWidthStrings[0], rowPos + 1, cl, ps1, ps2,pageTag);
    sb.AppendFormat("<td{0}>{2}{1}{3}</td>\n", ColWidthStrings[1], colText, ps1, ps2);
    sb.AppendFormat("<td{0}{2}>{1}</td>\n", ColWidthStrings[2], modifiedLine, cssColClass);
        if (tableType == "CS") {
          // Only "CS" tables have a fourth cell, which lists the cue descriptions.
          sb.AppendFormat("<td{0}>{1}</td>\n", ColWidthStrings[3], cueText);
          }
        sb.AppendLine("</tr>");
        // Clearing after row 0 leaves later rows without widths.
        if (curRow == 0) {
          for (int j = 0; j < ColWidthStrings.Length - 1; j++) {
            ColWidthStrings[j] = "";
            }
          }
      return sb.ToString();
      }

    /// <summary>
    /// Unless selCuesIn is supplied, uses the line's cues from Pd.Cues in CharPos order. selCuesOut
    /// is cleared and receives every cue considered. Markers are inserted for cues with CharPos in
    /// [0, 999999). Other cues appear only in cueText. For "txt", the line "Lights up now" with cue
    /// A at 7 and B at 20 becomes "Lights  /A up now /B ".
    /// </summary>
    public void FormatLineWithCues(LineItem li, string tableType, string textType, List<TechCue> selCuesIn, List<TechCue> selCuesOut, out string lineText, out string cueText) {
      lineText = li.Line;
      cueText = "";
      List<TechCue> cl;
      if (selCuesIn == null) {
        cl = Pd.Cues.OrderBy(tc => tc.CharPos).Where(tc => tc.LineId == li.Id).ToList();
      } else {
        cl = selCuesIn;
        }
      int selCount = 0;
      if (selCuesOut != null) {
        selCuesOut.Clear();
        }
      if (cl.Count > 0) {
        int[] arr = new int[cl.Count];
        string[] cueArr = new string[cl.Count];
        int i;
        for (i = 0;i < cl.Count;i++) {
          TechCue tc = cl[i];
          if (selCuesOut != null) {
            selCuesOut.Add(tc);
            }
          // The colour set alternates by the cue's index among all cues, including cues that get
          // no marker.
          string col = i % 2 == 0 ? "1" : "2";
          if (tc.CharPos >= 0 && tc.CharPos < 999999) {
            string s;
            if (textType == "txt") {
              s = " /" + tc.CueLineId + " ";
              }
            else {
              s = "<span class='CueColor_" + col + " CueHilite_1'> /" + HtmlText(tc.CueLineId) + " </span>";
              }
            arr[selCount] = tc.CharPos;
            cueArr[selCount] = s;
            selCount++;
            }
          // In "CS" tables every cue adds a description, joined by a newline or <br>. The
          // description is prefixed with "id: " when the cue id is not blank.
          if (tableType == "CS") {
            if (cueText != "") {
              if (textType == "txt") {
                cueText += "\n";
                } else {
                cueText += "<br>";
                }
              }
            string cn;
            cn = tc.CueLineId.Trim() == "" ? "" : tc.CueLineId + ": ";
            if (textType == "txt") {
              cueText += cn + tc.Details;
              } else {
              cueText += "<span class='CueColor_" + col + "'>" + HtmlText(cn + tc.Details) + "</span>";
              }
            }
          }
        // Markers are inserted from the highest position down, so inserting one never shifts the
        // positions of those still to come.
        i = selCount-1;
        if (textType == "txt") {
          for(;i>=0;i--) {
            if (arr[i] < lineText.Length) {
              lineText = lineText.Insert(arr[i], cueArr[i]);
              } else {
              lineText += cueArr[i];
              }
            }
          }
        else {
          // In HTML mode, text after each marker is encoded piece by piece while the marker spans
          // stay raw. Positions count characters of the unencoded line.
          string rest = lineText;
          string tail = "";
          for(;i>=0;i--) {
            if (arr[i] < rest.Length) {
              tail = cueArr[i] + HtmlText(rest.Substring(arr[i])) + tail;
              rest = rest.Substring(0, arr[i]);
              } else {
              // A position at or past the end of the text appends the marker after what is already
              // in the tail.
              tail += cueArr[i];
              }
            }
          lineText = HtmlText(rest) + tail;
          }
        }
      else if (textType != "txt") {
        lineText = HtmlText(lineText);
        }
      }
    /// <summary>
    /// Splits the line into clickable spans from Blocking.Positions, entries "segPos^row" joined by
    /// '~'. Line "Enter stage left" with "5^1~11^2" gives "Enter" and " stage" (shaded, odd index),
    /// plus an unshaded " left" span whose click selects the row.
    /// </summary>
    public string xxxFormatSegmentedBlocking(LineItem l, int rowPos, bool html) {
      string s = "";
      string r, c, v, sout;
      string[] arr = l.Blocking.Positions.Split('~');
      int lastPos = 0;
      // get Segments from Blocking string.  Format is: segPos^row~ etc
      //    segno^rowno~segno^rowno etc.  
      //    Add position at end of line to get final segment (no r)
      int segNo;
      int n;
      for (int i = 0; i < arr.Length; i++) {
        c = "class='HasBlocking";
        r = arr[i];
        if (i % 2 == 1) {
          c += " EvenSeg";
          }
        c += "' ";
        s += string.Format("<span id='r_{0}:{1}' {2} onClick='segClick(this);'>", rowPos, i, c);
        n = r.IndexOf('^');
        // An entry without '^' takes the rest of the line as its segment.
        if (n < 0) {
          sout = l.Line.Substring(lastPos);
          }
        else {
          v = r.Substring(0, n);
          segNo = int.Parse(v);
          sout = l.Line.Substring(lastPos, segNo - lastPos);
          }
        lastPos += sout.Length;
        s += HtmlText(sout) + "</span>";
        }
      // Leftover text gets EvenSeg shading when the segment count is odd, which keeps the shading
      // alternating.
      if (lastPos < l.Line.Length) {
        sout = l.Line.Substring(lastPos);
        if (arr.Length % 2 == 1) {
          c = "class='EvenSeg'";
          }
        else {
          c = "";
          }
        s += string.Format("<span id='r_{0}' {1} onClick='rowClick(this.parentElement.parentElement);'>", rowPos, c) + HtmlText(sout) + "</span>";
        lastPos += sout.Length;
        }
      return s;
      }
    }//HtmlBuilder
    #endregion

}//namespace
