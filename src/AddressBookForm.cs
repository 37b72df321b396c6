/*
 * Shows the address book as a searchable list, where the user can add, edit, delete or connect to
 * entries from toolbar buttons, a context menu and keyboard shortcuts. Fill rebuilds the list from
 * book.Entries, filtered by the search text, and puts the count and the book's status in the
 * footer. It runs when the window is shown, on each change to the search text, after each save or
 * delete, and whenever the book raises Changed. Editing goes through BookEntryForm, which works on
 * a copy of the entry and writes the checked fields back into that copy only on save; the caller
 * then passes the copy to book.Save. Connecting is handed to the owning MainForm.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ObvaLix
{
    /// <summary>The address book window.</summary>
    public class AddressBookForm : Form
    {
        private readonly AddressBook book;
        private readonly MainForm main;
        private readonly ListView list;
        private readonly TextBox search;
        private readonly RtlLabel status;

        public AddressBookForm(AddressBook b, MainForm owner)
        {
            book = b;
            main = owner;
            // Paired with Theme.EndLayout further down; every control of the window is built and
            // added between the two calls.
            Theme.BeginLayout(this);

            Text = "دفتر العملاء"; Icon = MainForm.MakeIcon();
            Font = Theme.F(10f); RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White; ClientSize = new Size(820, 540);
            MinimumSize = new Size(560, 360);

            // primary at the right end, secondary actions to its left,
            // and the destructive action flush against search
            var bar = new Panel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(16, 12, 16, 12), BackColor = Color.White };
            FlatButton add = ToolbarButton("+  إضافة عميل", 130, main: true);
            FlatButton connect = ToolbarButton("اتصال  ←", 110, gold: true);
            FlatButton edit = ToolbarButton("تعديل", 84);
            FlatButton del = ToolbarButton("حذف", 76);

            search = new TextBox { Dock = DockStyle.Left, Width = 250, RightToLeft = RightToLeft.Yes, PlaceholderText = "بحث بالاسم أو الرقم أو العميل" };
            var searchHolder = new Panel { Dock = DockStyle.Left, Width = 250, Padding = new Padding(0, 6, 0, 0), BackColor = Color.White };
            searchHolder.Controls.Add(search);

            Panel Gap() { return new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Color.White }; }
            // WinForms docks controls in reverse order of adding, so the last one added takes the
            // outermost edge: add sits at the far right, then connect, edit and del inward with
            // 8-pixel gaps, while searchHolder, added first, docks Left.
            bar.Controls.Add(searchHolder);
            bar.Controls.Add(del);
            bar.Controls.Add(Gap());
            bar.Controls.Add(edit);
            bar.Controls.Add(Gap());
            bar.Controls.Add(connect);
            bar.Controls.Add(Gap());
            bar.Controls.Add(add);

            list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false,
                HideSelection = false, RightToLeft = RightToLeft.Yes, RightToLeftLayout = true,
                BorderStyle = BorderStyle.None, Font = Theme.F(10f)
            };
            // Percent of the usable width for each of the five columns; the shares sum to 100.
            // With a client width of 804, usable is 800 and the columns get 240, 120, 192, 128 and
            // 120.
            int[] share = { 30, 15, 24, 16, 15 };
            list.Columns.Add("الاسم"); list.Columns.Add("رقم الجهاز");
            list.Columns.Add("العميل في سنبلة"); list.Columns.Add("الهاتف"); list.Columns.Add("كلمة المرور");
            Action size = () =>
            {
                int usable = list.ClientSize.Width - 4;
                // Before the list has a real size the width can be zero or less, and setting
                // column widths from it would give zero or negative values.
                if (usable <= 0)
                {
                    return;
                }
                for (int i = 0; i < share.Length; i++)
                {
                    list.Columns[i].Width = usable * share[i] / 100;
                }
            };
            // Columns are resized on every size change and once more when the handle exists, since
            // the columns were added before the list had a size.
            list.ClientSizeChanged += (s, e) => size();
            list.HandleCreated += (s, e) => size();

            var listHolder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 16, 0), BackColor = Color.White };
            listHolder.Controls.Add(list);

            var foot = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = Color.White };
            foot.Paint += (s, e) => { using (var pen = new Pen(Theme.Line)) e.Graphics.DrawLine(pen, 0, 0, foot.Width, 0); };
            status = new RtlLabel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 16, 0), Font = Theme.F(9f), ForeColor = Theme.Muted };
            foot.Controls.Add(status);

            // The Fill panel is added first so it docks last and takes only the space left between
            // the top bar and the footer.
            Controls.Add(listHolder);
            Controls.Add(foot);
            Controls.Add(bar);
            Theme.EndLayout(this);

            var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
            menu.Items.Add("اتصال", null, (s, e) => ConnectSelected());
            menu.Items.Add("تعديل…", null, (s, e) => EditSelected());
            // Copies the raw DeviceId, not the grouped form shown in the list; any exception from
            // Clipboard.SetText is swallowed, so nothing is copied in that case.
            menu.Items.Add("نسخ رقم الجهاز", null, (s, e) => { var x = Selected(); if (x != null) { try { Clipboard.SetText(x.DeviceId); } catch { } } });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("حذف", null, (s, e) => DeleteSelected());
            list.ContextMenuStrip = menu;

            // shortcuts are listed in the toolbar tooltips rather than shown as labels
            add.Tip = Shortcuts.Tip("إضافة عميل", "Ctrl+N");
            connect.Tip = Shortcuts.Tip("اتصال بكلمة المرور المحفوظة", "Enter");
            edit.Tip = Shortcuts.Tip("تعديل", "F2");
            del.Tip = Shortcuts.Tip("حذف", "Del");

            // KeyPreview lets these form-level shortcuts fire while the list or the search box has
            // focus. Enter and Delete are handled only by the list, so in the search box they keep
            // their usual text behaviour.
            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                // KeyData is compared exactly, so extra modifiers such as Ctrl+Shift+N do not
                // match.
                if (e.KeyData == (Keys.Control | Keys.N)) { e.SuppressKeyPress = true; Edit(new BookEntry()); }
                else if (e.KeyData == Keys.F2) { e.SuppressKeyPress = true; EditSelected(); }
                else if (e.KeyData == (Keys.Control | Keys.F)) { e.SuppressKeyPress = true; search.Focus(); search.SelectAll(); }
                else if (e.KeyData == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
                else if (e.KeyData == Keys.F1) { e.SuppressKeyPress = true; Shortcuts.Show(this, 2); }
            };
            // A fresh BookEntry has an empty Name, which makes BookEntryForm open in its add mode.
            add.Click += (s, e) => Edit(new BookEntry());
            edit.Click += (s, e) => EditSelected();
            del.Click += (s, e) => DeleteSelected();
            connect.Click += (s, e) => ConnectSelected();
            list.DoubleClick += (s, e) => ConnectSelected();
            list.KeyDown += (s, e) =>
            {
                // KeyCode ignores modifiers, so Shift+Delete or Ctrl+Enter also act here.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ConnectSelected(); }
                else if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; DeleteSelected(); }
            };
            search.TextChanged += (s, e) => Fill();

            // changes to the book made elsewhere refresh this window as well
            Action changed = () => { if (IsHandleCreated && !IsDisposed) { try { BeginInvoke(new Action(Fill)); } catch { } } };
            book.Changed += changed;
            // Unsubscribing on close stops the book from calling back into a closed window and
            // from holding a reference to it.
            FormClosed += (s, e) => book.Changed -= changed;

            // The first Fill shows the entries the book already holds, and search gets focus so
            // the user can type at once; any Changed the book raises later refills the list.
            Shown += (s, e) => { Fill(); book.SyncAsync(); search.Focus(); };
        }

        private void Fill()
        {
            // The selected entry is remembered by Id and reselected after the rebuild; if the new
            // filter hides it, nothing is selected.
            string keep = Selected()?.Id;
            string q = (search.Text ?? "").Trim();
            // Device ids are matched on digits alone, so searching "123 456" finds an id
            // containing "123456". At least three digits are required: a query like "Ali 12" gives
            // "12" and matches only on name, customer or phone.
            string digits = new string((q ?? "").Where(char.IsDigit).ToArray());
            var rows = book.Entries
                .Where(e => q == "" || e.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || e.Customer.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || e.Phone.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || (digits.Length >= 3 && e.DeviceId.Contains(digits)))
                .ToList();

            // BeginUpdate and EndUpdate hold back repainting while all items are cleared and
            // re-added.
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var e in rows)
            {
                // Tag carries the BookEntry itself; Selected reads it back from there.
                var item = new ListViewItem(e.Name) { Tag = e };
                item.SubItems.Add(AppSettings.FormatId(e.DeviceId));
                item.SubItems.Add(e.Customer);
                item.SubItems.Add(e.Phone);
                // Only whether a password is stored is shown, never the password itself.
                item.SubItems.Add(string.IsNullOrEmpty(e.Password) ? "—" : "محفوظة ✓");
                list.Items.Add(item);
                if (e.Id == keep)
                {
                    item.Selected = true;
                }
            }
            list.EndUpdate();
            // The count is of the filtered rows, not of the whole book.
            status.Text = string.Format("{0} عميل   •   ", rows.Count) + book.Status;
            // The amber colour is used only when the book is available but not yet synced;
            // otherwise the text stays muted.
            status.ForeColor = book.Synced || !book.Available ? Theme.Muted : Color.FromArgb(150, 110, 20);
        }

        private BookEntry Selected()
        {
            // With MultiSelect off, at most one item is selected; otherwise this returns null,
            // which makes every action below do nothing.
            return list.SelectedItems.Count == 1 ? list.SelectedItems[0].Tag as BookEntry : null;
        }

        private void Edit(BookEntry e)
        {
            // The dialog edits a copy, so cancelling leaves the book's own entry untouched; the
            // using block disposes the dialog either way.
            using (var f = new BookEntryForm(e.Copy()))
            {
                if (f.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // f.Entry is the same copy that was passed in, now holding the checked values.
                book.Save(f.Entry);
                Fill();
            }
        }

        private void EditSelected()
        {
            var e = Selected();
            if (e != null)
            {
                Edit(e);
            }
        }

        private void DeleteSelected()
        {
            var e = Selected();
            if (e == null)
            {
                return;
            }
            // Button2 (No) is the default, so pressing Enter in the prompt does not delete.
            if (MessageBox.Show(this, "حذف «" + e.Name + "» من دفتر العملاء؟ يُحذف من كل أجهزتك.",
                    "دفتر العملاء", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) != DialogResult.Yes)
            {
                return;
            }
            book.Delete(e);
            Fill();
        }

        private void ConnectSelected()
        {
            var e = Selected();
            if (e == null)
            {
                return;
            }
            // The address book window stays open after handing the entry to MainForm.
            main.ConnectBook(e);
        }

        /// <summary>
        /// With main set, the FlatButton's own default colours are kept; gold wins if both flags
        /// are set. Every toolbar button docks Right.
        /// </summary>
        internal static FlatButton ToolbarButton(string text, int width, bool main = false, bool gold = false)
        {
            var b = new FlatButton { Text = text, Dock = DockStyle.Right, Width = width, Font = Theme.F(9.5f, FontStyle.Bold) };
            if (gold)
            {
                b.BaseColor = Theme.Gold; b.HoverColor = Theme.GoldDark; b.TextColor = Theme.GreenDark;
            }
            else if (!main)
            {
                b.BaseColor = Color.FromArgb(232, 235, 233);
                b.HoverColor = Color.FromArgb(215, 220, 217);
                b.TextColor = Theme.Text;
            }
            return b;
        }
    }

    /// <summary>Adds or edits one entry of the address book.</summary>
    public class BookEntryForm : Form
    {
        /// <summary>
        /// The same object the caller passed in; the save handler writes into it, so the caller
        /// reads results from here.
        /// </summary>
        public BookEntry Entry { get; }

        public BookEntryForm(BookEntry e)
        {
            Entry = e;
            Theme.BeginLayout(this);
            // An entry counts as new when its Name is empty, which covers both Ctrl+N and any
            // saved entry without a name.
            bool isNew = string.IsNullOrEmpty(e.Name);
            Text = isNew ? "إضافة عميل" : "تعديل عميل"; Icon = MainForm.MakeIcon();
            Font = Theme.F(10f); RightToLeft = RightToLeft.Yes;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent; BackColor = Color.White;
            ClientSize = new Size(460, 600);

            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 14, 20, 4), BackColor = Color.White };
            // Device id and password are left-to-right fields; the rest follow the form's
            // right-to-left layout.
            TextBox name = Tb(e.Name), device = Tb(e.DeviceId, ltr: true), password = Tb(e.Password, ltr: true);
            device.PlaceholderText = "123 456 789";
            password.UseSystemPasswordChar = true;
            password.PlaceholderText = "اختياري: كلمة مرور الوصول غير المراقب";
            var show = new CheckBox { Text = "إظهار كلمة المرور", Dock = DockStyle.Top, Height = 28, RightToLeft = RightToLeft.Yes };
            show.CheckedChanged += (s, a) => password.UseSystemPasswordChar = !show.Checked;
            TextBox customer = Tb(e.Customer), phone = Tb(e.Phone, ltr: true);
            TextBox notes = new TextBox { Text = e.Notes ?? "", Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, RightToLeft = RightToLeft.Yes };

            Control L(string t) { return new RtlLabel { Text = t, Dock = DockStyle.Top, Height = 26 }; }
            Control Gap(int h) { return new Panel { Dock = DockStyle.Top, Height = h, BackColor = Color.White }; }
            // Docking runs in reverse of adding, so from top to bottom the form shows name, device
            // id, password with its show box, customer, phone, and notes filling the rest.
            body.Controls.Add(notes);
            body.Controls.Add(L("ملاحظات"));
            body.Controls.Add(Gap(8));
            body.Controls.Add(phone); body.Controls.Add(L("الهاتف")); body.Controls.Add(Gap(8));
            body.Controls.Add(customer); body.Controls.Add(L("العميل في سنبلة (الاسم أو الرقم)")); body.Controls.Add(Gap(8));
            body.Controls.Add(show); body.Controls.Add(password); body.Controls.Add(L("كلمة مرور الوصول غير المراقب")); body.Controls.Add(Gap(8));
            body.Controls.Add(device); body.Controls.Add(L("رقم الجهاز")); body.Controls.Add(Gap(8));
            body.Controls.Add(name); body.Controls.Add(L("الاسم"));

            var bot = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(20, 10, 20, 16), BackColor = Color.White };
            var save = new FlatButton { Text = "حفظ", Dock = DockStyle.Right, Width = 150 };
            var cancel = new FlatButton { Text = "إلغاء", Dock = DockStyle.Left, Width = 150, BaseColor = Color.FromArgb(232, 235, 233), HoverColor = Color.FromArgb(215, 220, 217), TextColor = Theme.Text };
            bot.Controls.Add(save); bot.Controls.Add(cancel);
            var error = new RtlLabel { Dock = DockStyle.Bottom, Height = 26, ForeColor = Theme.Red, Font = Theme.F(9f), Padding = new Padding(20, 0, 20, 0) };

            // body fills; bot, added last, takes the bottom edge, and the error label sits just
            // above it.
            Controls.Add(body);
            Controls.Add(error);
            Controls.Add(bot);
            Theme.EndLayout(this);

            cancel.Click += (s, a) => { DialogResult = DialogResult.Cancel; Close(); };
            save.Click += (s, a) =>
            {
                // Only digits count: "123 456 789" gives nine digits and passes, while
                // "12-345-678" gives eight and is rejected. The id is stored without spaces.
                string digits = new string((device.Text ?? "").Where(char.IsDigit).ToArray());
                if (string.IsNullOrWhiteSpace(name.Text)) { error.Text = "اكتب اسم العميل."; name.Focus(); return; }
                if (digits.Length != 9) { error.Text = "رقم الجهاز تسعة أرقام، كما يظهر في «دعم سنبلة» عند العميل."; device.Focus(); return; }
                // The password is stored exactly as typed; every other text field is trimmed.
                Entry.Name = name.Text.Trim(); Entry.DeviceId = digits; Entry.Password = password.Text;
                Entry.Customer = customer.Text.Trim(); Entry.Phone = phone.Text.Trim(); Entry.Notes = notes.Text.Trim();
                // Edit on the address book window saves only when this result is OK.
                DialogResult = DialogResult.OK; Close();
            };
            KeyPreview = true;
            // KeyPreview makes Escape cancel from any field, including the multiline notes box.
            KeyDown += (s, k) => { if (k.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
            // a new entry starts at the name; editing one starts at the password
            Shown += (s, a) => (isNew || string.IsNullOrEmpty(e.DeviceId) ? name : password).Focus();
        }

        /// <summary>
        /// Set ltr for ids, passwords and phone numbers so digits and Latin text read left to right
        /// inside the right-to-left form.
        /// </summary>
        internal static TextBox Tb(string v, bool ltr = false)
        {
            return new TextBox { Text = v ?? "", Dock = DockStyle.Top, RightToLeft = ltr ? RightToLeft.No : RightToLeft.Yes };
        }
    }
}
