/*
 * Dialog for logging in to iTero, pairing one related account and choosing the doctor stored in
 * AgentSettings.iTeroDoctorId. State lives in _isLoggedIn and _isPaired: the constructor seeds
 * them from the ITeroWrapper, each action updates them, and UpdateUI then recomputes button
 * captions and enabled states. Every remote call blocks the UI thread with a 30-second
 * cancellation and reports failures in a message box. Combo boxes are refilled under
 * _isUpdatingComboBox so programmatic selection does not fire the change handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace Acquisition_Agent.Wrappers.ITero
{
	public class ITeroSettingsDialog : Form
	{
		/// <summary>
		/// Both dictionaries map a combo-box item index to the id shown at that position and are
		/// rebuilt together with the items.
		/// </summary>
		private readonly Dictionary<int, int> _accountDictionary = new Dictionary<int, int>();
		private readonly Dictionary<int, int> _doctorDictionary = new Dictionary<int, int>(); 
		private readonly ITeroWrapper _iTeroWrapper = new ITeroWrapper();
		private readonly TimeSpan _iTeroTimeout = TimeSpan.FromSeconds(30);

		private bool _isLoggedIn;
		private bool _isPaired;
		/// <summary>
		/// True while a combo box is being refilled; the SelectedIndexChanged handlers return early
		/// so a preselection is not treated as a user choice.
		/// </summary>
		private bool _isUpdatingComboBox;
		private IContainer components;
		private Label labelAccountSelect;
		private Button buttonDone;
		private ComboBox comboBoxAccountSelect;
		private Button buttonITeroLogin;
		private Button buttonPair;
		private ComboBox comboBoxDoctorSelect;
		private Label labelDoctorSelect;

		public ITeroSettingsDialog()
		{
			InitializeComponent();

			// Read the current status of the iTero authorization and load related accounts if logged in
			_isLoggedIn = _iTeroWrapper.IsAuthorized;
			if (_isLoggedIn)
			{
				LoadRelatedAccounts();
			}

			_isPaired = _iTeroWrapper.IsPaired;
			if (_isPaired)
			{
				PopulateDoctorList();
			}

			// Update the UI once we finish figuring out the current status
			UpdateUI();
		}

		private void UpdateUI()
		{
			buttonITeroLogin.Text = _isLoggedIn ? "Log out" : "Log in";
			buttonPair.Text = _isPaired ? "Un-pair" : "Pair";
			// Pair is usable when logged in and either already paired (to un-pair) or an account
			// is selected; PairAccount relies on that selection for its dictionary lookup.
			buttonPair.Enabled = _isLoggedIn && (_isPaired || comboBoxAccountSelect.SelectedIndex != -1);
			comboBoxAccountSelect.Enabled = _isLoggedIn && !_isPaired;
			comboBoxDoctorSelect.Enabled = _isLoggedIn && _isPaired;
		}

		private void buttonITeroLogin_Click(object sender, EventArgs e)
		{
			if (_isLoggedIn)
			{
				// If currently logged in, log out
				_iTeroWrapper.RevokeAuthorization();
				_isLoggedIn = false;
				// Pairing is reset with login, because the pairing controls are only usable while
				// logged in.
				_isPaired = false;
			}
			else
			{
				// If not logged in, open the login form, authorize in iTero and load related accounts on form close
				using var loginForm = new ITeroLoginForm();
				loginForm.iTeroWrapper = _iTeroWrapper;
				loginForm.FormClosed += ITeroLoginDialog_OnClose;
				// FormClosed runs ITeroLoginDialog_OnClose before ShowDialog returns, so the
				// UpdateUI call below sees the new login state.
				loginForm.ShowDialog(this);
			}

			UpdateUI();
		}

		private void ITeroLoginDialog_OnClose(object sender, FormClosedEventArgs e)
		{
			// Success is read from the wrapper, not from the form's result, so closing the window
			// without finishing the login ends up here.
			if (!_iTeroWrapper.IsAuthorized)
			{
				MessageBox.Show("Failed to log in to iTero session!");
				return;
			}
			_isLoggedIn = true;
			LoadRelatedAccounts();
		}
		
		private void LoadRelatedAccounts()
		{
			RelatedAccount[] relatedAccounts = Array.Empty<RelatedAccount>();
			try
			{
				using var cts = new CancellationTokenSource(_iTeroTimeout);
				// On failure the array stays empty, so the combo box below is cleared and left
				// with no accounts.
				relatedAccounts = _iTeroWrapper.GetRelatedAccounts(cts.Token).Result;
			}
			catch (Exception e)
			{
				MessageBox.Show("Unable to retrieve related iTero accounts. Message: " + e.Message);
			}

			_isUpdatingComboBox = true;
			comboBoxAccountSelect.Items.Clear();
			_accountDictionary.Clear();
			int index = -1;
			for (int i = 0; i < relatedAccounts.Length; i++)
			{
				comboBoxAccountSelect.Items.Add(relatedAccounts[i].AccountName);
				_accountDictionary.Add(i, relatedAccounts[i].AccountId);
				// Preselects the account the wrapper already holds, e.g. AccountId 42 at position
				// 1 selects index 1; with no match, the selection stays empty.
				if (_iTeroWrapper.AccountId == relatedAccounts[i].AccountId)
				{
					index = i;
				}
			}
			if (index != -1)
			{
				comboBoxAccountSelect.SelectedIndex = index;
			}
			_isUpdatingComboBox = false;
		}

		private void comboBoxAccountSelect_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (_isUpdatingComboBox)
				return;
			UpdateUI();
		}

		private void buttonPair_Click(object sender, EventArgs e)
		{
			if (_isPaired)
			{
				UnPairAccount();
			}
			else
			{
				PairAccount();
			}
			
			UpdateUI();
		}

		private void PairAccount()
		{
			int accountId = _accountDictionary[comboBoxAccountSelect.SelectedIndex];

			try
			{
				using var cts = new CancellationTokenSource(_iTeroTimeout);
				_iTeroWrapper.PairAccount(accountId, cts.Token).Wait(cts.Token);
			}
			catch (Exception e)
			{
				MessageBox.Show("Unable to pair the iTero account. Message: " + e.Message);
			}

			// Paired state comes from the wrapper after the call, not from whether the call threw.
			if (_iTeroWrapper.IsPaired)
			{
				_isPaired = true;
				PopulateDoctorList();
			}
		}

		private void UnPairAccount()
		{
			try
			{
				using var cts = new CancellationTokenSource(_iTeroTimeout);
				_iTeroWrapper.UnPairAccount(cts.Token).Wait(cts.Token);
				// Cleared only when the call completes without throwing; on failure the dialog
				// stays paired.
				_isPaired = false;
			}
			catch (Exception e)
			{
				MessageBox.Show("Unable to un-pair the iTero account. Message: " + e.Message);
			}
		}

		private void PopulateDoctorList()
		{
			PracticeDoctor[]? practiceDoctors = Array.Empty<PracticeDoctor>();
			try
			{
				using var cts = new CancellationTokenSource(_iTeroTimeout);
				practiceDoctors = _iTeroWrapper.GetDoctorIds(cts.Token).Result;
			}
			catch (Exception e)
			{
				MessageBox.Show("Unable to retrieve iTero doctors. Message: " + e.Message);
			}

			_isUpdatingComboBox = true;
			comboBoxDoctorSelect.Items.Clear();
			_doctorDictionary.Clear();
			int index = -1;
			for (int i = 0; i < practiceDoctors.Length; i++)
			{
				comboBoxDoctorSelect.Items.Add(practiceDoctors[i].Name);
				_doctorDictionary.Add(i, practiceDoctors[i].Id);
				// Restores the previously saved doctor as the selection.
				if (AgentSettings.iTeroDoctorId == practiceDoctors[i].Id)
				{
					index = i;
				}
			}
			if (index != -1)
			{
				comboBoxDoctorSelect.SelectedIndex = index;
			}
			_isUpdatingComboBox = false;
		}

		private void comboBoxDoctorSelect_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (_isUpdatingComboBox)
				return;
			if (comboBoxDoctorSelect.SelectedIndex != -1)
			{
				// Writes the choice to AgentSettings at once; clearing the selection stores -1.
				AgentSettings.iTeroDoctorId = _doctorDictionary[comboBoxDoctorSelect.SelectedIndex];
				return;
			}
			AgentSettings.iTeroDoctorId = -1;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			labelAccountSelect = new Label();
			buttonDone = new Button();
			comboBoxAccountSelect = new ComboBox();
			buttonITeroLogin = new Button();
			buttonPair = new Button();
			comboBoxDoctorSelect = new ComboBox();
			labelDoctorSelect = new Label();
			SuspendLayout();
			// 
			// labelAccountSelect
			// 
			labelAccountSelect.AutoSize = true;
			labelAccountSelect.Location = new System.Drawing.Point(16, 41);
			labelAccountSelect.Name = "labelAccountSelect";
			labelAccountSelect.Size = new System.Drawing.Size(97, 13);
			labelAccountSelect.TabIndex = 2;
			labelAccountSelect.Text = "Select an account:";
			labelAccountSelect.Click += comboBoxDoctorSelect_SelectedIndexChanged;
			// 
			// buttonDone
			// 
			buttonDone.DialogResult = DialogResult.OK;
			buttonDone.Location = new System.Drawing.Point(61, 124);
			buttonDone.Name = "buttonDone";
			buttonDone.Size = new System.Drawing.Size(75, 23);
			buttonDone.TabIndex = 6;
			buttonDone.Text = "Done";
			buttonDone.UseVisualStyleBackColor = true;
			// 
			// comboBoxAccountSelect
			// 
			comboBoxAccountSelect.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBoxAccountSelect.Enabled = false;
			comboBoxAccountSelect.FormattingEnabled = true;
			comboBoxAccountSelect.Location = new System.Drawing.Point(19, 55);
			comboBoxAccountSelect.Name = "comboBoxAccountSelect";
			comboBoxAccountSelect.Size = new System.Drawing.Size(166, 21);
			comboBoxAccountSelect.TabIndex = 3;
			comboBoxAccountSelect.SelectedIndexChanged += comboBoxAccountSelect_SelectedIndexChanged;
			// 
			// buttonITeroLogin
			// 
			buttonITeroLogin.Location = new System.Drawing.Point(19, 13);
			buttonITeroLogin.Name = "buttonITeroLogin";
			buttonITeroLogin.Size = new System.Drawing.Size(73, 23);
			buttonITeroLogin.TabIndex = 0;
			buttonITeroLogin.Text = "Log in";
			buttonITeroLogin.UseVisualStyleBackColor = true;
			buttonITeroLogin.Click += buttonITeroLogin_Click;
			// 
			// buttonPair
			// 
			buttonPair.Enabled = false;
			buttonPair.Location = new System.Drawing.Point(112, 13);
			buttonPair.Name = "buttonPair";
			buttonPair.Size = new System.Drawing.Size(73, 23);
			buttonPair.TabIndex = 1;
			buttonPair.Text = "Pair";
			buttonPair.UseVisualStyleBackColor = true;
			buttonPair.Click += buttonPair_Click;
			// 
			// comboBoxDoctorSelect
			// 
			comboBoxDoctorSelect.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBoxDoctorSelect.Enabled = false;
			comboBoxDoctorSelect.FormattingEnabled = true;
			comboBoxDoctorSelect.Location = new System.Drawing.Point(19, 95);
			comboBoxDoctorSelect.Name = "comboBoxDoctorSelect";
			comboBoxDoctorSelect.Size = new System.Drawing.Size(166, 21);
			comboBoxDoctorSelect.TabIndex = 5;
			comboBoxDoctorSelect.SelectedIndexChanged += comboBoxDoctorSelect_SelectedIndexChanged;
			// 
			// labelDoctorSelect
			// 
			labelDoctorSelect.AutoSize = true;
			labelDoctorSelect.Location = new System.Drawing.Point(16, 81);
			labelDoctorSelect.Name = "labelDoctorSelect";
			labelDoctorSelect.Size = new System.Drawing.Size(82, 13);
			labelDoctorSelect.TabIndex = 4;
			labelDoctorSelect.Text = "Select a doctor:";
			// 
			// ITeroPairDialog
			// 
			AcceptButton = buttonDone;
			AutoScaleMode = AutoScaleMode.None;
			ClientSize = new System.Drawing.Size(205, 153);
			Controls.Add(comboBoxDoctorSelect);
			Controls.Add(labelDoctorSelect);
			Controls.Add(buttonPair);
			Controls.Add(buttonITeroLogin);
			Controls.Add(comboBoxAccountSelect);
			Controls.Add(buttonDone);
			Controls.Add(labelAccountSelect);
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "ITeroPairDialog";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "iTero Pair Account";
			TopMost = true;
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
