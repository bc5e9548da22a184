using System;
using System.Text;
using System.Collections.Generic;
using Xamarin.Forms;

using Plugin.Settings;
using Plugin.Settings.Abstractions;
using Plugin.Messaging;

using System.Linq;

#if __ANDROID__
using Android.Media;
#endif


namespace Theatre
    {
    public class EmailNotes : RightMenuWithPopupsPage
        {
        AppData   Ad          = AppData.Instance ;
        Script     Sd         ;
        ProductionData Pd     ;
        MasterData     Md     ;

        List<RehearsalNote> Notes;
        RehearsalEvent      CurrentRehearsal;

        string AllRoles = "" ;
        List<RoleItem>   Roles  ;
        class RoleItem
            {
            public CheckBox Selected ;
            public Role     RoleInfo ;
            }


        AbsoluteLayout FullLayout;
        AbsoluteLayout RolesLayout;

        ScrollView RolesScroller;

        Button BtnSelAll ;
        Button BtnSelNone ;
        Button BtnSelWithNotes ;
        Button BtnSendIndividual ;
        Button BtnSendCombined ;

//////////////////////////////////////////////////
        public EmailNotes( List<RehearsalNote> notes, RehearsalEvent reh)
            {
            Title = "Mail Notes";

            Notes             = notes ;
            CurrentRehearsal  = reh;

            Sd                = Ad.script ;
            Pd                = Ad.Performance ;
            Md                = Ad.Master ;

            Roles             = new List<RoleItem>();
            BuildFullLayout();

            DetailArea = FullLayout;
            CheckRoles("Notes");
            }
//////////////////////////////////////////////////
        void BuildFullLayout()
            {
            BuildRolesLayout();

            BtnSelAll         = new Button { Text = "Select All",     
                                    Command = new Command( () => 
                                                    { CheckRoles("All") ;
                                                    })};

            BtnSelNone        = new Button { Text = "Select None",     
                                    Command = new Command( () => 
                                                    { CheckRoles("None") ;
                                                    })};

            BtnSelWithNotes   = new Button { Text = "Select With Notes",     
                                    Command = new Command( () => 
                                                    { CheckRoles("Notes") ;
                                                    })};

            BtnSendCombined   = new Button { Text = "Send One Combined Note",     
                                    Command = new Command( () => 
                                                    { SendNotesPressed("Combined") ;
                                                    })};

            BtnSendIndividual = new Button { Text = "Send Individual Notes",     
                                    Command = new Command( () => 
                                                    { SendNotesPressed("Individual") ;
                                                    })};

            Utils.FormatButton(BtnSelAll,         App.TextBackground);
            Utils.FormatButton(BtnSelNone,        App.TextBackground);
            Utils.FormatButton(BtnSelWithNotes,   App.TextBackground);

            Utils.FormatButton(BtnSendCombined,   App.TextBackground);
            Utils.FormatButton(BtnSendIndividual, App.TextBackground);

            RolesScroller = new ScrollView() { BackgroundColor = Color.Yellow, Content = RolesLayout } ;
            FullLayout    = new AbsoluteLayout(){ BackgroundColor = App.TextBackground } ;
            FullLayout.SizeChanged    += SizeChangedFull ;

            FullLayout.Children.Add(BtnSelAll);
            FullLayout.Children.Add(BtnSelNone);
            FullLayout.Children.Add(BtnSelWithNotes);

            FullLayout.Children.Add(BtnSendCombined);
            FullLayout.Children.Add(BtnSendIndividual);

            FullLayout.Children.Add(RolesScroller) ;
            }
//////////////////////////////////////////////////
        void BuildRolesLayout()
            {
            RolesLayout = new AbsoluteLayout() {BackgroundColor = App.TextBackground};
            RoleItem item ;

            foreach (Role rl in Sd.roles)
                {
                item = new RoleItem();
                item.RoleInfo = rl ;
                item.Selected = new CheckBox{IsChecked=false, Text = rl.name };
                RolesLayout.Children.Add(item.Selected);
                Roles.Add(item);
                }
            }

//////////////////////////////////////////////////
        void SizeChangedFull(object sender, EventArgs ev)
            {
            int     kBtnHeight = 45;
            double  w = FullLayout.Width;
            double  h = FullLayout.Height;
            System.Console.WriteLine("SizeChangedFull: ({0},{1})", w, h);

            AbsoluteLayout.SetLayoutBounds(BtnSelAll,        new Rectangle(0     , 4             , w/3, kBtnHeight));
            AbsoluteLayout.SetLayoutBounds(BtnSelNone,       new Rectangle(w/3   , 4             , w/3, kBtnHeight));
            AbsoluteLayout.SetLayoutBounds(BtnSelWithNotes,  new Rectangle(w*2/3 , 4             , w/3, kBtnHeight));

            AbsoluteLayout.SetLayoutBounds(BtnSendCombined,   new Rectangle(0, h-kBtnHeight, w/2, kBtnHeight));
            AbsoluteLayout.SetLayoutBounds(BtnSendIndividual, new Rectangle(w/2, h-kBtnHeight, w/2, kBtnHeight));

            AbsoluteLayout.SetLayoutBounds(RolesScroller, new Rectangle(0, kBtnHeight+4, w, h-4-kBtnHeight*2));

            SizeChangedRoles(null,null);
            }


//////////////////////////////////////////////////
        void SizeChangedRoles(object sender, EventArgs ev)
            {
            double  rlsWidth  = RolesScroller.Width ;
            double  rlsHeight = RolesScroller.Height ;

           int  kBtnHeight  = 40;
           int  kHorizontalSpace = 6 ;
            int  kVerticalSpace = 8 ;

            int  columns  = (int)(rlsWidth  / 256);
            if (columns < 1)
                { columns = 1;}
            int  rows     = Roles.Count / columns ;

            if (rows * columns < Roles.Count)
                { rows++;}

            int  minRows  = (int)((rlsHeight-kVerticalSpace) / kBtnHeight);

            if (rows < minRows)
                { rows = minRows ;}

            System.Console.WriteLine("SizeChangedRoles: ({0},{1})", rlsWidth, rlsHeight);

            int row = 0 ;
            double x = kHorizontalSpace ;

            foreach(RoleItem item in Roles)
                {
                AbsoluteLayout.SetLayoutBounds(item.Selected,     new Rectangle(x , kBtnHeight*row+kVerticalSpace,    rlsWidth/columns-kHorizontalSpace, kBtnHeight));
                row++;
                if (row >= rows)  { row = 0 ; x += rlsWidth/columns ;}
                }
             }

//////////////////////////////////////////////////
        void CheckRoles(string selType)
            {
            System.Console.WriteLine("Check Buttons: " + selType); 
            bool check  = selType == "All";

            foreach (RoleItem item in Roles)
                {
                if (selType == "Notes") { check  = IsNoteForRole(item.RoleInfo.name);}
                item.Selected.IsChecked = check;
                }        
            }

//////////////////////////////////////////////////
        bool IsNoteForRole(string name)
            {
            bool   bRet ;
            bRet = Notes.Find(x => x.RoleList.Contains(name,StringComparer.OrdinalIgnoreCase)) != null;
            return bRet;
             }


//////////////////////////////////////////////////
        async void  SendNotesPressed(string sendType)
            {
            System.Console.WriteLine("Send Notes Pressed: "+ sendType); 
            List<Role>  selRoles = new List<Role>() ;
            foreach (RoleItem item in Roles)
                {
                if (item.Selected.IsChecked)
                    { selRoles.Add(item.RoleInfo);}
                }        

            if (selRoles.Count == 0)
                { await DisplayAlert("Email Notes", "No Role was selected!",   "OK");
                  return;}

            string subject = "'" + Sd.ScriptName + "' rehearsal notes for "+ CurrentRehearsal.Name;

            if (sendType == "Combined")
                {
                string to   = GetEmailList(selRoles);
                System.Console.WriteLine("Email Combined: "+ to); 
                string body = GetEmailBody(selRoles) ;
                SendNote(to, subject, body);
                System.Console.WriteLine("Email Combined: After SendNote "); 
                }
            else 
                {
                List<Role>  subList = new List<Role>() ;
                int  curMail = 0;
                foreach (Role rl in selRoles)
                    {
                    subList.Clear();
                    subList.Add(rl);

                    string to   = GetEmailList(subList);
                    System.Console.WriteLine("Email ["+rl.name + "] : "+ to); 
                    string body = GetEmailBody(subList) ;
                    SendNote(to, subject, body);

                    curMail++;
                    if (Device.OS == TargetPlatform.Android && curMail < selRoles.Count)
                        {
                        await DisplayAlert("Mail Sent", "Press OK to send next Note",   "OK");
                        }
                    }
                }

#if __ANDROID__
            if (Device.OS == TargetPlatform.iOS)
                {Messaging.SendEmailQueue();}
#endif
            }
//////////////////////////////////////////////////
        void  SendNote(string to, string subject, string body)
            {
#if __ANDROID__
            if (Device.OS == TargetPlatform.iOS)
                {Messaging.QueueEmail(to, subject, body);
                return;
                }
#endif

            string[] toList = to.Split (',');
            Messaging.SendEmail(subject, toList, null,null, body, true, "", this);
            }

         //////////////////////////////////////////////////
        string  GetEmailBody (List<Role> selRoles)
            {
            if (selRoles == null || selRoles.Count == 0)
                {return "";}

            string      rolesStr = "";
            string      roleList = ",";

            foreach (Role rl in selRoles)
                {
                if (rolesStr != "" ) {rolesStr += ", ";}
                rolesStr += rl.name;
                roleList = roleList + rl.name.ToUpper() + ",";
                }

            List<RehearsalNote> selNotes;
            selNotes = new List<RehearsalNote>();
            string      roleName;
            string      rolePat;
            bool        fSel;

            foreach (RehearsalNote rn in Notes)
                {
                fSel = rn.RoleList.Count == 0;
                foreach (string role in rn.RoleList)
                    {
                    roleName = ","+role.ToUpper()+",";
                    if (roleList.Contains(roleName))
                            {fSel = true;
                            break;}
                    }
                if (fSel) {selNotes.Add(rn);}
                }
            if (selNotes.Count == 0)  {return "";}

            StringBuilder sb = new StringBuilder("");       
            string prelude = "";
            prelude = "Cast notes";
            if (selRoles.Count != Sd.roles.Count)
                {prelude += " for: "+rolesStr;}
            prelude += "<br>";
            GetEmailHeader(sb, prelude);

            foreach (RehearsalNote rn in selNotes)
                {
                AddNoteLine(sb, rn);
                }

            GetEmailFooter(sb);
            string  body = sb.ToString();

            return body;
            }
            //////////////////////////////////////////////////
            void  AddNoteLine(StringBuilder sb, RehearsalNote rn)
                {
                string      line  = "";
                string      page  = "";
            string      roles = "";
            foreach (string rol in rn.RoleList)
                {
                if (roles != "") {roles += ", ";}
                roles += rol;
                }
            if (rn.LineId >= 0)
                {
                LineItem  li = Sd.lines.Find(x=>x.Id == rn.LineId);
                if (li != null)
                    {
                    line = (li.Pos + 1).ToString();

                    for (int pos = li.Pos ; page == "" && pos >= 0 ; pos--)
                        {
                        li = Sd.lines[pos];
                        if (li.PageNum != "") {page = li.PageNum;}
                        }
                    }
                }

            if (roles == "") {roles = "N/A";}
            if (Device.OS == TargetPlatform.iOS)
                {
                sb.AppendLine("<tr><td>" + page + "</td><td>"+ line + "</td><td>" + roles +
                    "</td><td>" + rn.Note + "</td></tr>");
                sb.AppendLine("<tr><td>&nbsp;</td></tr>");
                }
            else
                {   
                sb.AppendLine("<br>" + page + " - " + line + " -  " +
                 roles + "<br>&nbsp;&nbsp;&nbsp;&nbsp; " + rn.Note + "<br> <br>");
                }
            }

            void  GetEmailHeader(StringBuilder sb, string bodyPrelude)
                {
                  sb.AppendLine("<!DOCTYPE html><html><body>");
                if (Device.OS == TargetPlatform.iOS)
                     {
                    sb.AppendLine("<style type='text/css'>");
                    sb.AppendLine(" td {");
                    sb.AppendLine("vertical-align:text-top;");
                    sb.AppendLine("}");
                    sb.AppendLine("</style>");
                    }

                   sb.AppendLine(bodyPrelude);
                if (Device.OS == TargetPlatform.iOS)
                     {sb.AppendLine("<table><thead><tr><td>Page</td><td>Line</td><td>To</td><td>Comment</td></tr></thead><tbody>");}
                else
                     {sb.AppendLine("<br><br>Page - Line - Role<br>");}
                }

                 void  GetEmailFooter(StringBuilder sb)
                    {
                    if (Device.OS == TargetPlatform.iOS)
                       {sb.AppendLine("</tbody></table>");}
                    else
                        {sb.AppendLine("</ul></table>");}

                    sb.AppendLine("</body></html>");
                    }

        //////////////////////////////////////////////////
        string GetEmailList(List<Role> roles)
          {
          string  emailList = "";
          string  email;
          foreach (Role rl in roles)
              {
              email = GetEmailForRole(rl.name);
              if (email != "")
                 {
                 if (emailList != "") {emailList += ",";}
                 emailList += email;
                 }
              }
            return emailList;
          }

        //////////////////////////////////////////////////
        string GetEmailForRole(string role)
            {
            string              email    = "";

            CastMember          cm       = Pd.Cast.Find(x => (x.Role.ToUpper() == role.ToUpper()));
            if (cm != null)
                {
                string  castId = cm.ContactId.ToString();
                System.Console.WriteLine("Cast member: " + castId);
                if (castId != "")
                    {
                    ContactInfo ci = Md.Contacts.Find(x => x.ContactId.ToString() == castId);
                    if (ci != null && ci.Email.Trim() != "")
                        {email = ci.Email;}
                    }
                }

            return email;
            }
        //////////////////////////////////////////////////
        string  GetRehearsalNotesBody(string role)
            {
             StringBuilder sb = new StringBuilder("");       

            sb.AppendLine("<!DOCTYPE html><html><body>");
            sb.AppendLine("<style type='text/css'>");
            sb.AppendLine(" td {");
            sb.AppendLine("vertical-align:text-top;");
            sb.AppendLine("}");
            sb.AppendLine("</style>");
            sb.AppendLine("<table><thead><tr><td>To</td><td>Line</td><td>Page</td><td>Comment</td></tr></thead><tbody>");

            string  roles;
            bool    fSel = false;

            foreach (RehearsalNote rn in Notes)
                {
                fSel = false;
                roles = "";
                foreach (string s in rn.RoleList)
                    {
                    if (roles != "") {roles += ", ";}
                    roles += s;
                    if (s.ToUpper() == role.ToUpper())
                        {fSel = true;}
                    }
                if (role == "") {fSel = true;}
                if (fSel)
                    {
                    string  line  = "";
                    string  page  = "";
                    if (rn.LineId >= 0)
                        {LineItem  li = Sd.lines.Find(x=>x.Id == rn.LineId);
                        if (li != null)
                            {
                            line = (li.Pos + 1).ToString();

                            for (int pos = li.Pos ; page == "" && pos >= 0 ; pos--)
                                {
                                li = Sd.lines[pos];
                                if (li.PageNum != "") {page = li.PageNum;}
                                }
                            }
                        }
                    sb.AppendLine("<tr><td>" + roles + "</td><td>"+ line + "</td><td>" + page + "</td><td>" + rn.Note + "</td></tr>");
                    }
                }
            sb.AppendLine("</tbody></table>");
            sb.AppendLine("</body></html>");
             string  body = sb.ToString();

            return body;
            }
        //////////////////////////////////////////////////
        string GetEmailsForCast(string roles )
          {
          string    emails = "" ;
          string[]  toList = roles.Split (',');

          foreach (string role in toList)
              {
              string    newAddr   = GetEmailForRole(role);

             if (emails != "") { emails += ",";}
             emails += newAddr;
             }

           return emails;
          }

        //////////////////////////////////////////////////
        // roles: comma seperated list of roles
        void SendNotes(string to )
            {
            System.Console.WriteLine("To:"+to+"  "+Notes.Count.ToString());
            string    emails = (to == "")? GetEmailsForCast(AllRoles) : GetEmailsForCast(to) ;
            System.Console.WriteLine("   Emails: "+emails);

            string      subj  = "Rehearsal Notes";
            string      body  = GetRehearsalNotesBody(to) ;

             string[] toList = emails.Split (',');
            Messaging.SendEmail(subj, toList, null, null, body, true, "", this);
            }
    }
}
