/*
 * Provides a page for placing technical cues inside script lines. The lower area renders one scene
 * as HTML in a HybridWebView; tapping a row sends its "r_<pos>" id to RowPressedFromHtml. That
 * loads the line into LineEditor and its cues into OrigCues, with an editable copy in CurrentCues.
 * Cue markers typed in the editor or inserted by the action buttons are parsed back into
 * CurrentCues by ProcessUpdatedLineText. CheckToUpdateCurrentLine posts changed cues through
 * Pd.PostUpdatedCues and patches the row in the web view. It runs before any row or scene switch
 * and on Save, so pending edits are not lost.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using Plugin.InAppBilling;
using Xamarin.Forms;

namespace Theatre {
  public class CuesPage : RightMenuWithPopupsPage   {

    /// <summary>
    /// Set by the constructor, so it refers to the most recently constructed page.
    /// </summary>
    public static CuesPage CurrentInstance = null;

    private AppData Ad = AppData.Instance;
    private MasterData Md;
    private Script    Sd;
    private ProductionData Pd;


    private RelativeLayout FullLayout;

    RelativeLayout ScriptLayout;
    RelativeLayout CueLayout;

    Label   SceneLabel;
    HybridWebView ScriptHtml;

    List<SelectableItem> SelItems;
    int           SelectedSceneNum;

    CustomExtendedEditor LineEditor;
    LineItem    CurrentLineRec;

    /// <summary>
    /// Cues as last loaded or posted for the current line; CurrentCues holds the edited copy, and
    /// comparing the two decides whether anything must be posted.
    /// </summary>
    List<TechCue> OrigCues;
    List<TechCue> CurrentCues;

    /// <summary>
    /// Editor text restored by Cancel; refreshed after each successful post.
    /// </summary>
    string      OrigLineTextWithCueIds = "";
    /// <summary>
    /// Web-view row id of the current line in the form "r_&lt;pos&gt;", or empty when no row is
    /// selected; CheckToUpdateCurrentLine treats fewer than three characters as no row.
    /// </summary>
    string      CurrentRowHtmlId = "";

    ListView   CueList;
    Button     CancelButton;
    Button     SaveButton;
    Picker     CueTypePicker;


    SelectableItem       MenuGridLines;

   

    int  CurrentDisplayedScenePos;

    /// <summary>
    /// Editor text captured on focus; LineTextExited compares against it to detect typed edits.
    /// </summary>
    string      LineTextOnEntry = "";
    bool        LineChangeAffectingCue;
    bool        CueDataOnLineHasChanged;

    /// <summary>
    /// Static, so it is shared by all instances; reset on every OnAppearing.
    /// </summary>
    public static bool        IsReadOnly;



    int   ButtonHeight = 26;
    Button    BtnActionWarning;
    Button    BtnActionStandBy;
    Button    BtnActionGo;

    public CuesPage()  {
      int       border = 4;
      CurrentInstance = this;
      
      if ( Device.OS == TargetPlatform.Android ) {
        ButtonHeight = 26;
      }


      this.Title = "Cues";

      Md = Ad.Master;
      Sd = Ad.script;
      Pd = Ad.Performance;

      Sd.SetupScenes();
      OrigCues = new List<TechCue>();
      CurrentCues = new List<TechCue>();

      FullLayout = new RelativeLayout() {
        VerticalOptions = LayoutOptions.FillAndExpand,
        HorizontalOptions = LayoutOptions.FillAndExpand,
        BackgroundColor = App.TextBackground,
      };

      BuildCueLayout();
      BuildSriptLayout();

      // Read before BuildRightMenu, because SetCurrentGridLineMenu chooses its title from this
      // flag.
      Pd.ShowGridOnCuesTable = (Ad.getSetting("CuesShowGrid", "Y") == "Y");

      // The cue area is 250 - 8 = 242 high; the script area below starts at ButtonHeight + 224,
      // which is 250 with the default height of 26.
      FullLayout.Children.Add(CueLayout,
          Constraint.Constant(border),
          Constraint.Constant(border),
          Constraint.RelativeToParent((parent) => { return parent.Width - (border * 2); }),
          Constraint.Constant(250-border*2));


      FullLayout.Children.Add(ScriptLayout,
          Constraint.Constant(border),
          Constraint.Constant(ButtonHeight+224),
          Constraint.RelativeToParent((parent) => { return parent.Width - (border * 2);}),
          Constraint.RelativeToParent((parent) => { return parent.Height - ButtonHeight - 225 -border*2; }));



      SetupPageTips("H_Cues.htm");
      this.DetailArea = FullLayout;
      BuildRightMenu();

      // Any "CueChange" message from a CuesPage marks the cue data dirty and enables Save/Cancel.
      MessagingCenter.Subscribe<CuesPage>(this, "CueChange", (sender) => {
        CueTextHasChanged(null, null);
      });
    }

    private void BuildSriptLayout() {
      ScriptLayout = new RelativeLayout() {
        VerticalOptions = LayoutOptions.FillAndExpand,
        HorizontalOptions = LayoutOptions.FillAndExpand,
        BackgroundColor = App.TextBackground,
      };

      var SelectSceneBtn = new Button() {
        IsEnabled = true,
        Text = "Select Scene",
        Command = new Command(() => {
          SelectScene();
        })
      };

      Utils.FormatButton(SelectSceneBtn, App.TextBackground, "");

     SceneLabel = new Label() { Text = "N/A", TextColor = Color.Black, FontAttributes = FontAttributes.Bold };


     ScriptHtml = new HybridWebView();
     // The page's JavaScript calls this with the tapped row's id, such as "r_12".
     ScriptHtml.RegisterCallback("RowHtmlPressed", RowPressedFromHtml);

     ScriptLayout.Children.Add(SelectSceneBtn,
        Constraint.Constant(0),
        Constraint.Constant(0),
        Constraint.Constant(140),
        Constraint.Constant(40)
        );

     ScriptLayout.Children.Add(SceneLabel,
        Constraint.Constant(150),
        Constraint.Constant(10)
        );

     ScriptLayout.Children.Add(ScriptHtml,
        Constraint.Constant(2),
        Constraint.Constant(42),
        Constraint.RelativeToParent((parent) => { return parent.Width - 4; }),
        Constraint.RelativeToParent((parent) => { return parent.Height - 44; })
        );

    }


    private void BuildCueLayout() {
    // Left half holds the line editor and the action controls beneath it; right half holds the cue
    // list.
    CueLayout = new RelativeLayout() {
      VerticalOptions = LayoutOptions.FillAndExpand,
      HorizontalOptions = LayoutOptions.FillAndExpand,
      BackgroundColor = App.TextBackground,
    };

    CueList = new ListView() {
        RowHeight = Device.RuntimePlatform == "iOS" ? 38 : 50,
        BackgroundColor = App.ListBackground,
        SeparatorVisibility = SeparatorVisibility.None};

      Label CuesLabel = new Label() {
        Text = "Cues",
        TextColor = Color.Black
      };

      Label lblEditInstructions = new Label() {
        Text = "Script Line - Position text cursor for new cue below.",
        TextColor = Color.Black,
        WidthRequest = 360,

      };



      LineEditor = new CustomExtendedEditor() {
          BackgroundColor = Color.White,
          Text = "",
        TextColor = Color.Black,

      };
      
      LineEditor.Text = "";
    // Setting Text from code also raises TextChanged, so code that assigns Text resets the dirty
    // flags or buttons afterwards.
    LineEditor.TextChanged += LineTextHasChanged;
    LineEditor.Focused += LineTextEntered;
    LineEditor.Unfocused += LineTextExited;
    LineEditor.IsEnabled = true;

    Utils.FormatEditor(LineEditor, "");


    CueTypePicker = new Picker {
      Title = "Cue Type",
    };

    if ( Device.OS == TargetPlatform.Android ) {
      CueTypePicker.BackgroundColor = Color.White;
    }

    for (int i = 0; i < Md.CueTypes.Count; i++) {
      CueTypePicker.Items.Add(Md.CueTypes[i].Description);
    }
    CueTypePicker.SelectedIndex = 0;

      BtnActionWarning = new Button() {
        IsEnabled = true,
        Text = Md.CueActionButtonWarn,
        Command = new Command(() => {
          ActionButtonPressed("W");
        })
      };

      BtnActionStandBy = new Button() {
        IsEnabled = true,
        Text = Md.CueActionButtonStandBy,
        Command = new Command(() => {
          ActionButtonPressed("S");
        })
      };

      BtnActionGo = new Button() {
        IsEnabled = true,
        Text = Md.CueActionButtonGo,
        Command = new Command(() => {
          ActionButtonPressed("G");
        })
      };

      CancelButton = new Button() {
        IsEnabled = true,
        Text = "Cancel Changes",
      };
    CancelButton.Clicked += CancelCueChanges;

      SaveButton = new Button() {
        IsEnabled = true,
        Text = "Save Changes",
      };
      SaveButton.Clicked += SaveCueChanges;

      Utils.FormatButton(SaveButton, App.TextBackground, "");
      Utils.FormatButton(CancelButton, App.TextBackground, "");
      Utils.FormatButton(BtnActionWarning, App.TextBackground, "");
      Utils.FormatButton(BtnActionStandBy, App.TextBackground, "");
      Utils.FormatButton(BtnActionGo, App.TextBackground, "");

      CueLayout.Children.Add(CancelButton,
        Constraint.RelativeToParent((parent) => { return parent.Width / 2 + 70; }),
        Constraint.Constant(1),
        null,
        Constraint.Constant(ButtonHeight));

      CueLayout.Children.Add(SaveButton,
        Constraint.RelativeToParent((parent) => { return parent.Width - 140; }),
        Constraint.Constant(1),
        null,
        Constraint.Constant(ButtonHeight));

      CueLayout.Children.Add(CuesLabel,
        Constraint.RelativeToParent((parent) => { return parent.Width/2 + 8; }),
        Constraint.Constant(3));

      CueLayout.Children.Add(CueList,
         Constraint.RelativeToParent((parent) => { return parent.Width / 2 +3 ; }),
         Constraint.Constant(ButtonHeight + 2),
         Constraint.RelativeToParent((parent) => { return parent.Width / 2 -6; }),
         Constraint.RelativeToParent((parent) => { return parent.Height - ButtonHeight -4; }));


      CueLayout.Children.Add(lblEditInstructions,
        Constraint.Constant(6),
        Constraint.Constant(3)
        );
        
      CueLayout.Children.Add(LineEditor,
        Constraint.Constant(3),
        Constraint.Constant(ButtonHeight+2),
        Constraint.RelativeToParent((parent) => { return parent.Width /2 -6; }),
        Constraint.RelativeToParent((parent) => { return parent.Height - 70; }));

      // The picker and three action buttons take the first four of eight equal slots, so they span
      // the left half, 38 units above the bottom.
      float ypos = 38;
      FormatCueActionControls(CueLayout, CueTypePicker, ypos, 0, 8);

      FormatCueActionControls(CueLayout, BtnActionWarning, ypos, 1, 8);
      FormatCueActionControls(CueLayout, BtnActionStandBy, ypos, 2, 8);
      FormatCueActionControls(CueLayout, BtnActionGo, ypos, 3, 8);
    }

    /// <summary>
    /// Places a control in slot xPos of numControls equal columns. For example, with a width of 800
    /// and 8 slots, slot 2 sits at x = 201 and is 98 wide.
    /// </summary>
    void FormatCueActionControls(RelativeLayout rl, View vwControl, float yPosFromBottom, int xPos, int numControls) {
      rl.Children.Add(vwControl,
        Constraint.RelativeToParent((parent) => { return parent.Width / numControls* xPos +1 ; }),
        Constraint.RelativeToParent((parent) => { return parent.Height - yPosFromBottom; }),
        Constraint.RelativeToParent((parent) => { return parent.Width / numControls - 2; }),
        Constraint.Constant(40)
        );
    }
    /// <summary>
    /// Builds one entry per cue type as Description + "~/" + Code + " ~" + (Code length + 1), then
    /// the digits 1 to 9 and 0. For example, Description "Sound" and Code "SQ" give "Sound~/SQ ~3".
    /// </summary>
    private List<string> GetCustomKeys() {
      List<string> cKeys = new List<string>();

      string cCueWithSpace;
      foreach ( CueType ct in Md.CueTypes ) {
        cCueWithSpace = ct.Description + "~/" + ct.Code + " ~" +  (ct.Code.Length + 1).ToString() ;
        cKeys.Add(cCueWithSpace);
      }
      for (int i =1; i < 10; i++ ) {
        cKeys.Add(i.ToString());
      }
      cKeys.Add("0");
      return cKeys;
    }
    private void BuildRightMenu() {
      Console.WriteLine("BuildRiight Menu");
      List<SelectableItem> RightPopupItems = new List<SelectableItem>();

      MenuGridLines = new SelectableItem { Title = "Hide/Show grid lines", Id = "GL", SelPos = 0, Selected = false };
      RightPopupItems.Add(MenuGridLines);

      InitializeRightMenu(RightPopupItems, 200);

      SetCurrentGridLineMenu();
    }


    /// <summary>
    /// The title offers the opposite of the current grid state.
    /// </summary>
    private void SetCurrentGridLineMenu() {
      string title = Pd.ShowGridOnCuesTable ? "Hide Grid Lines" : "Show Grid Lines";
      SetRightMenuTitle("GL", title);
    }


    public override void MenuSelected(int pos, string id) {
      base.MenuSelected(pos, id);
      Console.WriteLine(string.Format("View Menu Pos:{0} ID:{1}", pos, id));

      if (id == "GL") {
        ToggleGridLines();
      }
    }

    // ========================  View Menu Methods ================================

    void ToggleGridLines() {
      // The choice is saved as "Y"/"N" under the key the constructor reads, and the scene is
      // rebuilt because grid lines are baked into the generated HTML.
      Pd.ShowGridOnCuesTable = !Pd.ShowGridOnCuesTable;
      Ad.saveSetting("CuesShowGrid", Pd.ShowGridOnCuesTable ? "Y":"N",true);
      SetCurrentGridLineMenu();
      SetupScene(CurrentDisplayedScenePos);
    }

    /// <summary>
    /// Each item's Id and SelPos equal the scene index, so PopupSelRow can be used directly as a
    /// scene position.
    /// </summary>
    void SelectScene() {
      SelItems = new List<SelectableItem>();

      for (int i = 0; i < Sd.Scenes.Count; i++) {
        var si = new SelectableItem {
          Title = Sd.Scenes[i].Title,
          Id = i.ToString(),
          SelPos = i
        };
        si.Selected = SelectedSceneNum == 1;
        SelItems.Add(si);
      }

      SelectFromList("SEL_SCENE", "   Select Scene", SelItems, false, 320, true);
    }
    public override void PopupIsComplete() {
      // Cancelled or dismissed popups leave the current scene unchanged.
      if (PopupCloseType != PopupResult.Ok) {
        return;
      }
      switch (PopupId) {
        case "SEL_SCENE":
          SetupScene(PopupSelRow);
          break;
      }
      SelItems = null;
    }


    /// <summary>
    /// Pending cue edits on the old line are posted first, because the steps below replace
    /// CurrentRowHtmlId and the editor contents.
    /// </summary>
    void SetupScene(int scenePos) {
      CheckToUpdateCurrentLine();
      CurrentDisplayedScenePos = scenePos;
      Scene scene =  Sd.Scenes[scenePos];
      SceneLabel.Text = scene.Title;

      var sb = new System.Text.StringBuilder();
      sb.AppendLine("<!DOCTYPE html><html><body><meta charset='UTF-8'>");

      string sTmp = Ad.Hb.GetTableCssForLines(1, "CE");
      sb.AppendLine(sTmp);

      sTmp = GetJavascript();
      sb.AppendLine(sTmp);

      sb.AppendLine("<div class='GROUP'>"); 
      // Only lines FirstPos through LastPos of the scene are rendered.
      sTmp = Ad.Hb.GetTableHtmlForLines(scene.FirstPos, scene.LastPos, "CE", Pd.ShowGridOnCuesTable, Pd.ShowGridOnCuesTable, false, false);
      sb.AppendLine(sTmp );
      sb.AppendLine("</div></body></html>");

      sTmp = sb.ToString();

      Device.BeginInvokeOnMainThread(() => {
        ScriptHtml.LoadContent(sTmp);
      });

        // Clearing Text raises TextChanged and sets both flags, so they are reset here after the
        // assignment.
        LineEditor.Text = "";
        CurrentRowHtmlId = "";
        LineChangeAffectingCue = false;
        CueDataOnLineHasChanged = false;

        CancelButton.IsEnabled = false;
        SaveButton.IsEnabled = false;

        // Selects the scene's first line through the same path as a tap, using the same "r_<pos>"
        // id format.
        string RowPosId = "r_" + scene.FirstPos.ToString();
        RowPressedFromHtml(RowPosId);

    }

    string GetJavascript() {
      var sb = new System.Text.StringBuilder();
      sb.AppendLine("<script language='javascript'>");
      sb.AppendLine(Ad.Hb.JsRowSelectFunctions("CE"));
      sb.AppendLine(Ad.Hb.JsChangeTableCellData());
      sb.AppendLine("</script>");
      return sb.ToString();
    }


    /// <summary>
    /// Parses the number after "r_" as an index into Sd.lines; for example, "r_12" loads
    /// Sd.lines[12]. A non-numeric suffix would make Int32.Parse throw.
    /// </summary>
    async void RowPressedFromHtml(string arg) {
      Console.WriteLine("Pressed Row ID: " + arg);

      // Must run before CurrentLineRec is cleared, because posting needs the previous line record.
      CheckToUpdateCurrentLine();
      CurrentLineRec = null;
      if (arg.Contains("r_") && arg.Length > 2) {
        CurrentRowHtmlId = arg;

        string numVal = arg.Substring(2);
        int lineposId = Int32.Parse(numVal);

        CurrentLineRec =  Sd.lines[lineposId];
        string formattedLine, formattedHtml;
        // OrigCues is handed to FormatLineWithCues and then copied into CurrentCues, so the edit
        // copy starts equal to the saved state.
        Ad.Hb.FormatLineWithCues(CurrentLineRec, "CS", "txt", null, OrigCues, out formattedLine, out formattedHtml);
        CloneCues(OrigCues, CurrentCues);

        OrigLineTextWithCueIds = formattedLine;

        // Assigning the editor text raises TextChanged, which would mark the line dirty. The flags
        // and buttons are reset after it, inside the same main-thread block.
        Device.BeginInvokeOnMainThread(() => {
          LineEditor.Text = formattedLine;
          LineTextOnEntry = formattedLine;

          CancelButton.IsEnabled = false;
          SaveButton.IsEnabled = false;
          LineChangeAffectingCue = false;
          CueDataOnLineHasChanged = false;

          RefreshCueList();
        });

      }


    }

    /// <summary>
    /// Posts CurrentCues for the current line only when the dirty flag is set, a row is selected
    /// and the cues differ from OrigCues. The dirty flag alone is not enough, because setting
    /// editor text from code also sets it.
    /// </summary>
    void CheckToUpdateCurrentLine() {
      Console.WriteLine("CheckToUpdateCurrentLine: changed? -> " + CueDataOnLineHasChanged.ToString());
      if ( !CueDataOnLineHasChanged ) {
        return;
      }
      if ( CurrentRowHtmlId.Length  < 3) {
        return;
      }

      string formattedTextLine;
      string formattedLineHtml;

      // Comparison is positional on CharPos, CueLineId and Details, so the same cues in a
      // different order count as a change; differing counts always do.
      if (OrigCues.Count == CurrentCues.Count) {
        bool foundDif = false;

        if (OrigCues.Count == 0) {
          return;
        }
        for (int i = 0; i < OrigCues.Count; i++) {
          if (OrigCues[i].CharPos != CurrentCues[i].CharPos
              || OrigCues[i].CueLineId != CurrentCues[i].CueLineId
              || OrigCues[i].Details != CurrentCues[i].Details) {
            foundDif = true;
            break;
          }
        }

        if (!foundDif) {
          return;
        }
      }

      PurgeCuesWithBlankIds();

      // When every cue was removed, a single cue flagged Deleted = "Y" is posted, so the list
      // passed on is never empty.
      if (CurrentCues.Count == 0) {
        TechCue tcDel = new TechCue();
        tcDel.Deleted = "Y";
        CurrentCues.Add(tcDel);
      }

      Pd.PostUpdatedCues(CurrentLineRec, CurrentCues);
      // Deleted markers are removed after posting so they do not remain in the saved baseline.
      CurrentCues.RemoveAll(tc => tc.Deleted == "Y");
      CloneCues(CurrentCues, OrigCues);
      CueDataOnLineHasChanged = false;

      // Regenerates the line as HTML from the stored record, then patches only that row of the web
      // view instead of reloading the scene.
      Ad.Hb.FormatLineWithCues(CurrentLineRec, "CS", "html", null, null,
          out formattedTextLine, out formattedLineHtml);

      OrigLineTextWithCueIds = LineEditor.Text;
      SetNewDialogInHtml(formattedTextLine, CurrentRowHtmlId);

    }

    /// <summary>
    /// Removes cues whose id is blank or whitespace. The index is not advanced after RemoveAt, so
    /// the element that shifts into place is still checked.
    /// </summary>
    void PurgeCuesWithBlankIds() {
      if (CurrentCues.Count == 0) {
        return;
      }
      int i = 0;
      while (i < CurrentCues.Count) {
        TechCue tc = CurrentCues[i];
        if (tc.CueLineId.Trim() == "") {
          CurrentCues.RemoveAt(i);
          continue;
        }
        i++;
      }

    }
    void SetNewDialogInHtml(string html, string htmlRowId) {
      Console.WriteLine(" SetNewDialogInHtml: 1 row_ID ->  " + CurrentRowHtmlId );
      Device.BeginInvokeOnMainThread(() => {
        Console.WriteLine("Update This Line's Dialog: " + CurrentRowHtmlId);
        // Backslashes are escaped before single quotes so the html can sit inside a single-quoted
        // JavaScript string. Reversing the order would double the backslashes added for the
        // quotes.
        string tmphtml = html.Replace("\\", "\\\\");
        tmphtml = tmphtml.Replace("'", "\\'");
        Console.WriteLine(" SetNewDialogInHtml: 2 row_ID ->  " + htmlRowId);
        // Replaces column 2 of the given row with the new html.
        string jsCall = "ChangeColumnHtml('" + htmlRowId + "', 2, '" + tmphtml + "')";
        Console.WriteLine("jsCall: [" + jsCall + "]");
        ScriptHtml.CallJsFunction(jsCall);
      });

    }
    void SaveCueChanges(object sender, System.EventArgs ev) {
      // if line hasn't been exited  - do that first 

      Console.WriteLine("SaveChanges" + CurrentCues.Count.ToString());

      // Parses any typed edit first, since the editor may not have lost focus, and then posts the
      // result.
      LineTextExited(null, null);
      CheckToUpdateCurrentLine();
      CancelButton.IsEnabled = false;
      SaveButton.IsEnabled = false;
      RefreshCueList();
    }

    void CancelCueChanges(object sender, System.EventArgs ev) {
      Console.WriteLine("CancelChanges");

      // Setting Text raises TextChanged and re-marks the data dirty, but CurrentCues is restored
      // to equal OrigCues, so the next CheckToUpdateCurrentLine finds no difference and posts
      // nothing.
      LineEditor.Text = OrigLineTextWithCueIds;
      CancelButton.IsEnabled = false;
      SaveButton.IsEnabled = false;
      CloneCues(OrigCues, CurrentCues);

      RefreshCueList();

    }
    void LineTextEntered(object sender, System.EventArgs ev) {
      Console.WriteLine("LineTextEntered");
      LineTextOnEntry = LineEditor.Text;
    }

    void LineTextExited(object sender, System.EventArgs ev) {
      Console.WriteLine("LineTextExited");
      if (LineTextOnEntry != LineEditor.Text) {
        LineChangeAffectingCue = true;
      }

      // The flag may already be set by TextChanged even when the text ends up equal to
      // LineTextOnEntry.
      if (LineChangeAffectingCue) {
        ProcessUpdatedLineText();
      }
      LineChangeAffectingCue = false;
    }

    void CueTextHasChanged(object sender, EventArgs ev) {
      Console.WriteLine("Cue Changed");
      CueDataOnLineHasChanged = true;
      
      CancelButton.IsEnabled = true;
      SaveButton.IsEnabled = true;
    }

    /// <summary>
    /// Typing changes both the line and its cues, so both flags are set.
    /// </summary>
    void LineTextHasChanged(object sender, TextChangedEventArgs ev) {
      Console.WriteLine("Line Changed");
      LineChangeAffectingCue = true;
      CueDataOnLineHasChanged = true;


      CancelButton.IsEnabled = true;
      SaveButton.IsEnabled = true;

    }

    /// <summary>
    /// Rebuilds CurrentCues from markers in the editor text; baseCues keeps the old cues so their
    /// Details can be restored by id.
    /// </summary>
    void ProcessUpdatedLineText() {
      bool inCue = false;

      List<TechCue> baseCues = new List<TechCue>();
      CloneCues(CurrentCues, baseCues);

      CurrentCues.Clear();
      int i = 0;
      TechCue tcue = null;

      // l1 is the stored line, padded so l1[i] stays in range; i never exceeds jj. The two spaces
      // added to l2 ensure a marker at the end is closed by a space.
      string l1 = CurrentLineRec.Line;
      string l2 = LineEditor.Text + "  ";

      while (l1.Length < l2.Length) {
        l1 += " ";
      }

      // A marker opens at a '/' in position 0, or at a space followed by '/'. Neither the opening
      // space nor the space that closes the marker advances i, so i stays aligned with the stored
      // text. For example, stored "Hello there" and editor "Hello /LX1  there" give a cue "LX1" at
      // CharPos 5.
      for (int jj = 0; jj < l2.Length-1; jj++) {
        char ch = l2[jj];
        if (inCue) {
          if (ch == ' ' ) {
            // End of Cue
            tcue.CueLineId = tcue.CueLineId.Trim();
            CurrentCues.Add(tcue);
            inCue = false;
            continue;
          }
          if ( ch == '/') {
            // Do nothing 
          } else {
            tcue.CueLineId += ch.ToString();
          }
        } else {
          if (ch == '/' && jj == 0 || ch == ' ' && l2[jj+1] == '/') {
            // A '/' at the matching position of the stored line is script text, not a cue marker.
            if (l1[i] != '/') {
              inCue = true;
              tcue = new TechCue();
              tcue.CharPos = i;
              tcue.CueLineId = "";
              tcue.Details = "";
            }
          }
          if ( !inCue) {
            i++;
          }
        }
      }

      // Cues that kept their id keep their Details; new ids keep the empty Details set during
      // parsing.
      GetCueDetailsForCurrentCues(baseCues);

      for (int jj = 0; jj < CurrentCues.Count; jj++) {
        tcue = CurrentCues[jj];
        System.Console.WriteLine(String.Format("Cue {0} : pos={1}  id={2} Dets={3}", jj, tcue.CharPos, tcue.CueLineId, tcue.Details));
      }


      string formattedTextLine;
      string tmp;
      // The editor is rewritten in the canonical cue-marker format produced from the parsed cues.
      Ad.Hb.FormatLineWithCues(CurrentLineRec, "CS", "txt", CurrentCues, null, out formattedTextLine, out tmp);
      LineEditor.Text = formattedTextLine;
      RefreshCueList();
    }


    /// <summary>
    /// Matches by CueLineId and takes the first match, so cues sharing an id all get the same
    /// Details.
    /// </summary>
    void GetCueDetailsForCurrentCues(List<TechCue> baseCues) {
      TechCue curCue;
      for (int i = 0; i < CurrentCues.Count; i++) {
        curCue = CurrentCues[i];
        TechCue foundCue =  baseCues.Find(tci => tci.CueLineId == curCue.CueLineId);
        if ( foundCue != null) {
          curCue.Details = foundCue.Details;
        }
      }
    }

    void ActionButtonPressed(string actionType) {



      // The insert has the form " /" + Code + "^" + action text + " "; the '^' marks where the
      // caret goes and is removed.
      string newInsert = " /";

      CueType ct = Md.CueTypes[CueTypePicker.SelectedIndex];
      newInsert += ct.Code + "^";

      switch(actionType) {
        case "W":
          newInsert += Md.CueActionInsertWarn;
          break;
        case "S":
          newInsert += Md.CueActionInsertStandBy;
          break;
        case "G":
          newInsert += Md.CueActionInsertGo;
          break;
      }

      newInsert += " ";

      Console.WriteLine("Action: " + actionType + "   --> " + newInsert );

      LineEditor.CursorPos = -1;

      int curs = LineEditor.WorkAroundCursorPos;

      Console.WriteLine("  cursPosAction A: " + curs);

      string curEditorText = LineEditor.Text;

      // For example, with Code "LX" the '^' is at index 4, so the caret lands just after "LX", at
      // curs + 4.
      int newCursPos = newInsert.IndexOf('^');
      if (newCursPos < 0) {
        newCursPos = newInsert.Length;
        // This fallback puts the caret before the trailing space when no '^' is present.
        if (newInsert[newCursPos - 1] == ' ') {
          newCursPos--;
        }
      } else {
        newInsert = newInsert.Remove(newCursPos, 1);
      }

      curEditorText = curEditorText.Insert(curs, newInsert);

      LineEditor.Text = curEditorText;

      // Parsing rewrites the editor text, so the raw inserted text is put back. The caret offset
      // was computed against that text, and LineChangeAffectingCue is cleared because the
      // assignment raised TextChanged.
      ProcessUpdatedLineText();

      LineEditor.Text = curEditorText;
      LineChangeAffectingCue = false;

      LineEditor.CursorPos = curs + newCursPos;

      LineEditor.Focus();
      Console.WriteLine("New Text:" + LineEditor.Text);
    }

    void RefreshCueList() {
      // Clearing first makes the ListView rebind, even though the same list instance is assigned
      // again.
      CueList.ItemsSource = null;
      CueList.ItemsSource = CurrentCues;
      CueList.ItemTemplate = new DataTemplate(typeof(CueCell));
    }

    /// <summary>
    /// Copies LineId, CharPos, Details and CueLineId into new TechCue objects after clearing the
    /// target, so edits to one list do not change the other. Deleted is not copied.
    /// </summary>
    void CloneCues(List<TechCue> srcCues, List<TechCue> targCues ) {
      targCues.Clear();

      foreach(TechCue tc1 in srcCues) {
        TechCue tc2 = new TechCue();
        tc2.LineId = tc1.LineId;
        tc2.CharPos = tc1.CharPos;
        tc2.Details = tc1.Details;
        tc2.CueLineId = tc1.CueLineId;
        targCues.Add(tc2);
      }
    }

    protected async override void OnAppearing() {
      base.OnAppearing();
      
      await Ad.CheckExpirationData(this, false);
      // A page capability of "R" means read-only: the editing controls are disabled and IsReadOnly
      // is set.
      AdjustTitle(Ad.PageCapabilities[MenuPage.CurrentMenuOption] == "R", Pd.IsExpired); 

      IsReadOnly = false;
      if (Ad.PageCapabilities[MenuPage.CurrentMenuOption] == "R") {
        IsReadOnly = true;
        LineEditor.IsEnabled = false;
        CueTypePicker.IsEnabled = false;
        BtnActionWarning.IsEnabled = false;
        BtnActionStandBy.IsEnabled = false;
        BtnActionGo.IsEnabled = false;
      }

      // The first scene is shown every time the page appears.
      SetupScene(0);

      // A second redisplay is scheduled through Utils.TimedProcedure, and the flag is cleared so
      // it happens once per request.
      if (Ad.RedisplayHtml) {
        Utils.TimedProcedure(1000, RedisplayHtml);
        Ad.RedisplayHtml = false;
      }


    }
    void RedisplayHtml() {
      SetupScene(0);
    }
  }
}
