/*
 * Polls every half second to show whether the AppId is set up to run as a service or on the
 * desktop, the service's start type and its live status, and lets the administrator change each of
 * them. Registration and start type go straight to ServiceConfig, while start and stop use one
 * ServiceController held by the form. A click doesn't update the labels itself; the next timer
 * tick picks up the change.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.ServiceProcess;
using System.Windows.Forms;

namespace SOSServiceConfig
{
   public class MainForm : Form
   {
      private const string SOS = "SOS";
      private IContainer components;
      private Label _currentConfigLabel;
      private Button _serviceButton;
      private Button _desktopButton;
      private Button _stopServiceButton;
      private Button _startServiceButton;
      private Label _serviceStatusLabel;
      private Label _startModeLabel;
      private ComboBox _startModeComboBox;
      private Button _setStartModebutton;

      /// <summary>
      /// Shared by the poller and the start and stop buttons for the form's lifetime; its status is
      /// only current after Refresh.
      /// </summary>
      private readonly ServiceController _serviceController =
         new ServiceController(ServiceConfig.SOS_SERVICE_NAME);

      private readonly Timer _timer = new Timer();

      public MainForm()
      {
         InitializeComponent();

         Text = Program.CAPTION;

         // GetEnumNames lists names in value order (Boot, System, Automatic, Manual, Disabled), so
         // each item's index equals its ServiceStartMode value; the line below and the Set button
         // both rely on this.
         _startModeComboBox.Items.AddRange(typeof(ServiceStartMode).GetEnumNames());
         // Enum.Parse needs StartMode to return a real enum name and throws on its "<unknown>"
         // fallback; for "Manual" it yields 3, which selects the fourth item.
         _startModeComboBox.SelectedIndex = (int)Enum.Parse(typeof(ServiceStartMode), ServiceConfig.StartMode);

         // A Windows Forms timer ticks on the UI thread, so UpdateStatus can write to the labels
         // directly.
         _timer.Interval = 500;
         _timer.Tick += (o, e) => { UpdateStatus(); };
         // The first tick comes one interval after start, so the labels show their designer
         // placeholder text for about half a second.
         _timer.Start();
      }

      /// <summary>
      /// Reads three things on each call: the registration from HKCR, the start type from a fresh
      /// ServiceController inside ServiceConfig, and the live status from the form's shared
      /// controller.
      /// </summary>
      private void UpdateStatus()
      {
         if (ServiceConfig.IsRegisteredAsService)
         {
            _currentConfigLabel.Text = "Registered as service";
         }
         else
         {
            _currentConfigLabel.Text = "Registered for desktop";
         }

         // Shows "StartMode: <unknown>" when ServiceConfig cannot read the start type.
         _startModeLabel.Text = "StartMode: " + ServiceConfig.StartMode;

         // Refresh drops the controller's cached status, so the label shows the current state and
         // not the first one read.
         _serviceController.Refresh();

         _serviceStatusLabel.Text = $"Service status: {_serviceController.Status}";
      }

      private void _serviceButton_Click(object sender, EventArgs e)
      {
         // A registry failure is only traced, so the label simply stays unchanged on the following
         // ticks.
         ServiceConfig.RegisterLocalService();
      }

      private void _desktopButton_Click(object sender, EventArgs e)
      {
         ServiceConfig.UnregisterLocalService();
      }

      private void _stopServiceButton_Click(object sender, EventArgs e)
      {
         try
         {
            // Stop sends the request and returns without waiting, so the status label passes
            // through StopPending before it reaches Stopped.
            _serviceController.Stop();
         }
         catch (Exception ex)
         {
            // Queuing the message box lets the click handler return before the dialog blocks.
            BeginInvoke(new Action(() =>
            {
               MessageBox.Show($"ServiceController.Stop Exception:\n{ex}",
                  Program.CAPTION,
                  MessageBoxButtons.OK,
                  MessageBoxIcon.Error);
            }));
         }
      }

      private void _startServiceButton_Click(object sender, EventArgs e)
      {
         try
         {
            // Like Stop, this only asks the service manager to start the service; the poller shows
            // StartPending and then Running.
            _serviceController.Start();
         }
         catch (Exception ex)
         {
            BeginInvoke(new Action(() =>
            {
               MessageBox.Show($"ServiceController.Start Exception:\n{ex}",
                  Program.CAPTION,
                  MessageBoxButtons.OK,
                  MessageBoxIcon.Error);
            }));
         }
      }

      /// <summary>
      /// The combo box keeps the chosen item, and the StartMode label confirms the write on the
      /// next tick.
      /// </summary>
      private void _setStartModebutton_Click(object sender, EventArgs e)
      {
         // The cast relies on the constructor's ordering, e.g. index 3 becomes Manual.
         ServiceConfig.SetStartMode((ServiceStartMode)_startModeComboBox.SelectedIndex);
      }

      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }

         // Nothing adds the timer and controller to components, so they are disposed here instead.
         if (disposing)
         {
            // Disposing the timer before base.Dispose destroys the child controls stops any
            // further tick from writing to disposed labels.
            _timer.Dispose();
            _serviceController.Dispose();
         }

         base.Dispose(disposing);
      }

      /// <summary>
      /// Designer layout that places the status labels in one row above their buttons and wires
      /// each button's Click to the handlers above.
      /// </summary>
      private void InitializeComponent()
      {
         this._currentConfigLabel = new System.Windows.Forms.Label();
         this._serviceButton = new System.Windows.Forms.Button();
         this._desktopButton = new System.Windows.Forms.Button();
         this._stopServiceButton = new System.Windows.Forms.Button();
         this._startServiceButton = new System.Windows.Forms.Button();
         this._serviceStatusLabel = new System.Windows.Forms.Label();
         this._startModeLabel = new System.Windows.Forms.Label();
         this._startModeComboBox = new System.Windows.Forms.ComboBox();
         this._setStartModebutton = new System.Windows.Forms.Button();
         this.SuspendLayout();
         // 
         // _currentConfigLabel
         // 
         this._currentConfigLabel.AutoSize = true;
         this._currentConfigLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
         this._currentConfigLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this._currentConfigLabel.Location = new System.Drawing.Point(26, 24);
         this._currentConfigLabel.Name = "_currentConfigLabel";
         this._currentConfigLabel.Size = new System.Drawing.Size(98, 15);
         this._currentConfigLabel.TabIndex = 0;
         this._currentConfigLabel.Text = "<currentconfig>";
         // 
         // _serviceButton
         // 
         this._serviceButton.Location = new System.Drawing.Point(26, 53);
         this._serviceButton.Name = "_serviceButton";
         this._serviceButton.Size = new System.Drawing.Size(123, 23);
         this._serviceButton.TabIndex = 1;
         this._serviceButton.Text = "Register as service";
         this._serviceButton.UseVisualStyleBackColor = true;
         this._serviceButton.Click += new System.EventHandler(this._serviceButton_Click);
         // 
         // _desktopButton
         // 
         this._desktopButton.Location = new System.Drawing.Point(26, 91);
         this._desktopButton.Name = "_desktopButton";
         this._desktopButton.Size = new System.Drawing.Size(123, 23);
         this._desktopButton.TabIndex = 2;
         this._desktopButton.Text = "Register for desktop";
         this._desktopButton.UseVisualStyleBackColor = true;
         this._desktopButton.Click += new System.EventHandler(this._desktopButton_Click);
         // 
         // _stopServiceButton
         // 
         this._stopServiceButton.Location = new System.Drawing.Point(351, 53);
         this._stopServiceButton.Name = "_stopServiceButton";
         this._stopServiceButton.Size = new System.Drawing.Size(123, 23);
         this._stopServiceButton.TabIndex = 3;
         this._stopServiceButton.Text = "Stop service";
         this._stopServiceButton.UseVisualStyleBackColor = true;
         this._stopServiceButton.Click += new System.EventHandler(this._stopServiceButton_Click);
         // 
         // _startServiceButton
         // 
         this._startServiceButton.Location = new System.Drawing.Point(351, 91);
         this._startServiceButton.Name = "_startServiceButton";
         this._startServiceButton.Size = new System.Drawing.Size(123, 23);
         this._startServiceButton.TabIndex = 4;
         this._startServiceButton.Text = "Start service";
         this._startServiceButton.UseVisualStyleBackColor = true;
         this._startServiceButton.Click += new System.EventHandler(this._startServiceButton_Click);
         // 
         // _serviceStatusLabel
         // 
         this._serviceStatusLabel.AutoSize = true;
         this._serviceStatusLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
         this._serviceStatusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this._serviceStatusLabel.Location = new System.Drawing.Point(351, 24);
         this._serviceStatusLabel.Name = "_serviceStatusLabel";
         this._serviceStatusLabel.Size = new System.Drawing.Size(102, 15);
         this._serviceStatusLabel.TabIndex = 6;
         this._serviceStatusLabel.Text = "<service status>";
         // 
         // _startModeLabel
         // 
         this._startModeLabel.AutoSize = true;
         this._startModeLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
         this._startModeLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this._startModeLabel.Location = new System.Drawing.Point(187, 24);
         this._startModeLabel.Name = "_startModeLabel";
         this._startModeLabel.Size = new System.Drawing.Size(78, 15);
         this._startModeLabel.TabIndex = 7;
         this._startModeLabel.Text = "<startmode>";
         // 
         // _startModeComboBox
         // 
         this._startModeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
         this._startModeComboBox.FormattingEnabled = true;
         this._startModeComboBox.Location = new System.Drawing.Point(187, 55);
         this._startModeComboBox.Name = "_startModeComboBox";
         this._startModeComboBox.Size = new System.Drawing.Size(121, 21);
         this._startModeComboBox.TabIndex = 8;
         // 
         // _setStartModebutton
         // 
         this._setStartModebutton.Location = new System.Drawing.Point(187, 91);
         this._setStartModebutton.Name = "_setStartModebutton";
         this._setStartModebutton.Size = new System.Drawing.Size(123, 23);
         this._setStartModebutton.TabIndex = 9;
         this._setStartModebutton.Text = "Set Start mode";
         this._setStartModebutton.UseVisualStyleBackColor = true;
         this._setStartModebutton.Click += new System.EventHandler(this._setStartModebutton_Click);
         // 
         // MainForm
         // 
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.ClientSize = new System.Drawing.Size(537, 139);
         this.Controls.Add(this._setStartModebutton);
         this.Controls.Add(this._startModeComboBox);
         this.Controls.Add(this._startModeLabel);
         this.Controls.Add(this._serviceStatusLabel);
         this.Controls.Add(this._startServiceButton);
         this.Controls.Add(this._stopServiceButton);
         this.Controls.Add(this._desktopButton);
         this.Controls.Add(this._serviceButton);
         this.Controls.Add(this._currentConfigLabel);
         this.Name = "MainForm";
         this.Text = "<set by code>";
         this.ResumeLayout(false);
         this.PerformLayout();

      }
   }
}
