/*
 * Builds a two-section program report: a cast list ordered by each character's first spoken line,
 * then cast bios sorted by name. SetupData must run first; it fills CastByAppearance from the
 * script lines and CastBio from the cast and contact lists. GenerateProgramInfoReport then defines
 * three row layouts, starts the report and prints each section against its own row definition.
 * PrintFooter adds a note explaining how appearance order is decided.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Theatre
{
    public class ProgramInfoReport : GenericLinedReport
    {
        List<LineItem> Lines;
        List<CastMember> Cast;
        List<ContactInfo> Contacts;
        /// <summary>
        /// Each entry's Name is the character as first written in the script, and its Value is the
        /// matching actor's full name. Value stays null when no cast member or contact matches.
        /// </summary>
        List<NameValuePair> CastByAppearance;
        /// <summary>
        /// Name is only a sort key (last name, padding, first name); Value is the printed bio text.
        /// </summary>
        List<NameValuePair> CastBio;

        string TheatreName = "";
        string ReportTitle = "";
        string ProductionName = "";




        //---------------------------------------------------------------------
        //  GenerateProgramInfoReport 
        //---------------------------------------------------------------------
        public void GenerateProgramInfoReport()
        {
            // All three row layouts are defined before StartReport; the calls after it reuse the
            // same numbers 1 to 3.
            SetHeadingInfo(TheatreName, ReportTitle, ProductionName);
            SetCurrentRowDefinition(1);
            SetRowGap(.1);

            SetupSubReportHeader(1);
            SetupCastByAppearanceLines(2);
            SetupBioLines(3);

            StartReport();

            SetCurrentRowDefinition(1);
            SetFontBold(true);
            SetFontUnderline(true);
            SetColumnValue("ReportName", "Cast (In Order of Appearance)");
            SetFontNormal();
            PrintLine();

            SetCurrentRowDefinition(2);

            foreach(NameValuePair nv in CastByAppearance)
            {
                // The actor goes in the "Name" column and the character in "Value", the reverse of
                // the pair's own field names.
                SetColumnValue("Name", nv.Value);
                SetColumnValue("Dots", "...............");
                SetColumnValue("Value", nv.Name);
                PrintLine();
            }

            BlankLines(1);
            SetCurrentRowDefinition(1);
            SetColumnValue("ReportName", "Cast Bios");
            PrintLine();

            SetCurrentRowDefinition(3);

            foreach (NameValuePair nv in CastBio)
            {
                SetColumnValue("Bio", nv.Value);
                PrintLine();
                BlankLines(1);
            }

            EndReport();
       }

        private void SetupSubReportHeader(int rowNum)
        {
            SetCurrentRowDefinition(rowNum);
            AddDataColumn("ReportName", "S", "", 2, 3.75, "", false, -1, -1);
        }

        private void SetupCastByAppearanceLines(int rowNum)
        {
            SetCurrentRowDefinition(rowNum);

            AddDataColumn("Name", "S", "", 0, 0.5, "", false, -1, -1);
            AddDataColumn("Dots", "S", "", 2, 3.75, "", false, -1, -1);
            AddDataColumn("Value", "S", "", 0, 4.5, "", false, -1, -1);
        }

        private void SetupBioLines(int rowNum)
        {
            SetCurrentRowDefinition(rowNum);

            AddDataColumn("Bio", "S", "", 0, 0.30, "", false, 7, -1);
        }


        internal void SetupData(List<LineItem> lines, List<CastMember> cast, List<ContactInfo> contacts)
        {
            Lines = lines;
            Cast = cast;
            Contacts = contacts;

            CastByAppearance = new List<NameValuePair>();
            CastBio = new List<NameValuePair>();

            GetCastByAppearance(CastByAppearance);
            GetCastBio(CastBio);

            // Sorting on the padded key orders bios by last name, then first name. For example
            // "Smith" + spaces + "Ann" sorts before "Smith" + spaces + "Bob", and both come after
            // any "Jones" entry.
            CastBio = CastBio.OrderBy(item => item.Name).ToList();

            return;
        }

        private void GetCastBio(List<NameValuePair> castBio)
        {
            ContactInfo item;
            NameValuePair nameVal;

            foreach (CastMember cm in Cast)
            {
                // Only cast members with a positive contact id are looked up. ContactInfo ids are
                // strings, so the number is converted before comparing, and a member without a
                // matching contact gets no bio.
                if (cm.IsCastMember && cm.ContactId > 0)
                {
                    item = Contacts.Find(x => x.ContactId == cm.ContactId.ToString());
                    if (item != null)
                    {
                        nameVal = new NameValuePair();
                        nameVal.Name = item.LastName + "               " + item.FirstName;
                        nameVal.Value = item.FirstName + " " + item.LastName + " (" + cm.Role + ") " + item.Bio;
                        castBio.Add(nameVal);
                    }
                }
            }
        }

        private void GetCastByAppearance(List<NameValuePair> cast)
        {
            // chars is a "~"-delimited list of the names already seen, upper-cased and trimmed.
            // Wrapping the candidate in "~" on both sides keeps "ANN" from matching inside
            // "~ANNA~".
            string chars = "~";
            string tempCheck;

            foreach (LineItem li in Lines)
            {
                // Only lines of type "L" count, and the order of their characters decides the
                // order of appearance.
                if (li.LineType == "L")
                {
                    foreach (string st in li.Characters)
                    {
                        tempCheck = "~" + st.ToUpper().Trim() + "~";

                        // The first spelling met is kept as the entry's Name, so a later " hamlet
                        // " counts as a duplicate of "Hamlet".
                        if (!chars.Contains(tempCheck))
                        {
                            chars = chars + st.ToUpper().Trim() + "~";
                            cast.Add(new NameValuePair() { Name = st });
                        }
                    }
                }
            }

            List<CastMember> foundMems;

            foreach (NameValuePair nv in cast)
            {
                // Roles are matched by substring, so a role of "Ghost of Hamlet" also matches the
                // character "Hamlet". The first matching member in Cast order supplies the actor.
                foundMems = Cast.Where(cm=> cm.IsCastMember && cm.Role.ToUpper().Contains(nv.Name.ToUpper())).ToList();

                if (foundMems.Count > 0)
                {
                    string contId = foundMems[0].ContactId.ToString();
                    var foundCont = Contacts.Find(x => x.ContactId == contId);
                    if (foundCont != null)
                    {
                        nv.Value = foundCont.FirstName + " " + foundCont.LastName;
                    }
                }
            }
        }

        //---------------------------------------------------------------------
        //  PrintFooter 
        //---------------------------------------------------------------------
        public override void PrintFooter()
        {
            SetJustifyLeft();
            // The note sits half a unit below the bottom of the print area (BodyStartY +
            // PrintHeight), in the units that pt converts.
            Slo.X = pt(MarginLeft);
            Slo.Y = pt(BodyStartY + PrintHeight + .50);
            CurPage.Graphics.DrawString("NOTE: Order of appearances is based on first spoken line.", 
                                        Sao, Slo);
        }

        //---------------------------------------------------------------------
        //  SetupCaptions 
        //---------------------------------------------------------------------
        public void SetupCaptions(string theatre, string rptTitle, string prodName)
        {
            // Read when GenerateProgramInfoReport sets the heading; until then each caption is an
            // empty string.
            TheatreName = theatre;
            ReportTitle = rptTitle;
            ProductionName = prodName;
        }
    }
}
