/*
 * The main window of an agent that lives in the system tray. The constructor wires the menu,
 * button and tray events, then loads the saved configuration. With that configuration it either
 * shows an activation panel or starts an AgentService straight away. Activation sends the entered
 * key through PortalClient, copies the returned agent and company fields into the shared _config,
 * saves it, and switches to the main panel with the service running. Service log and status events
 * are marshalled onto the UI thread before they touch controls. A user close only hides the
 * window; ExitApp stops the service and ends the application.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using FaceAgent.Services;
using Newtonsoft.Json.Linq;

namespace FaceAgent
{
    public class FrmMain : Form
    {
        /// <summary>
        /// Replaced by LoadConfig and by Reactivar. The panels, the About box and StartService all
        /// read the current instance.
        /// </summary>
        private AgentConfig _config;
        /// <summary>
        /// Null until the agent is activated, and again after Reactivar, so every use is
        /// null-guarded or happens after StartService.
        /// </summary>
        private AgentService _service;

        public FrmMain()
        {
            InitializeComponent();
            // Putting the assembly's write time in the title lets you tell which build a running
            // instance is.
            this.Text = "Digital Face Agent — Build " + BuildTimestamp;

            notifyIcon.DoubleClick += (s, e) => ShowForm();
            mnuShow.Click += (s, e) => ShowForm();
            mnuStartStop.Click += (s, e) => ToggleService();
            mnuExit.Click += (s, e) => ExitApp();
            // ActivateAsync catches its own errors and restores the button in its finally block,
            // so the awaited call leaves the form usable either way.
            btnActivate.Click += async (s, e) => await ActivateAsync();
            btnStartStop.Click += (s, e) => ToggleService();

            // Menu Agente
            mnuAgenteReactivar.Click += (s, e) => Reactivar();
            mnuAgenteSalir.Click += (s, e) => ExitApp();

            // Menu Ayuda
            mnuAyudaAcercaDe.Click += (s, e) => MostrarAcercaDe();

            // Hooked so that clicking the window's close box sends it to the tray instead of
            // ending the process.
            FormClosing += OnFormClosing;

            // Runs last, after every handler is attached, because it may start the service, which
            // logs to txtLog right away.
            LoadConfig();
        }

        /// <summary>
        /// Segunda instancia (autoinicio ya corriendo o doble click): muestra
        /// esta ventana en vez de quedarse en silencio.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Program registers this message by name, so both processes get the same value. A
            // second launch broadcasts it to wake this window. base.WndProc still runs for every
            // message.
            if (m.Msg == Program.WM_SHOWME)
                ShowForm();
            base.WndProc(ref m);
        }

        /// <summary>
        /// Fecha/hora de compilacion (ultima escritura del assembly en disco),
        /// para identificar el build en el titulo.
        /// </summary>
        public static string BuildTimestamp
        {
            // Takes the file's last-write time in local time, formatted as year-month-day and
            // 24-hour hours:minutes, not a stamp embedded at build time.
            get { return File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd HH:mm"); }
        }

        private void LoadConfig()
        {
            // Load returns either a saved activated config or a fresh unactivated one built from
            // app settings, so the Activated check below decides which panel appears.
            _config = AgentConfig.Load();
            if (_config.Activated)
            {
                ShowMainPanel();
                StartService();
            }
            else
            {
                ShowActivationPanel();
            }
        }

        private void StartService()
        {
            // A new service is built only when none exists: at startup with an activated config,
            // or after activation from the panel. Reactivar unsubscribes these handlers before
            // dropping the instance.
            _service = new AgentService(_config);
            _service.OnLog += AppendLog;
            _service.OnStatusChanged += UpdateStatus;
            AppendLog("Build: " + BuildTimestamp);
            _service.Start();
            // Called after Start so the buttons and labels reflect IsRunning.
            UpdateUI();
        }

        private void ShowActivationPanel()
        {
            pnlActivation.Visible = true;
            pnlMain.Visible = false;
            // There is nothing to reset until the agent has been activated.
            mnuAgenteReactivar.Enabled = false;
            // Cleared so that a key from a previous activation is not left in the box.
            txtActivationKey.Text = "";
            txtActivationKey.Focus();
        }

        private void ShowMainPanel()
        {
            pnlActivation.Visible = false;
            pnlMain.Visible = true;
            mnuAgenteReactivar.Enabled = true;
            // Reads _config, so callers must have loaded or updated it first.
            lblEmpresa.Text = "Empresa: " + _config.EmpresaNombre;
            lblPortal.Text = "Portal: " + _config.PortalUrl;
        }

        private async Task ActivateAsync()
        {
            // Trimming makes a key made only of spaces count as empty.
            var key = txtActivationKey.Text.Trim();
            if (string.IsNullOrEmpty(key))
            {
                MessageBox.Show("Ingrese la clave de activacion.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Disabled while the portal call is awaited, so a second click cannot send a second
            // activation.
            btnActivate.Enabled = false;
            btnActivate.Text = "Activando...";

            try
            {
                var client = new PortalClient(_config.PortalUrl, key);
                var result = await client.ActivateAsync(key);

                _config.AgentKey = key;
                // Missing fields fall back: no agentId gives a new random GUID, no empresaId gives
                // 0, no empresaNombre gives "Empresa". A non-numeric empresaId throws on the cast
                // and lands in the catch before Save, so nothing is persisted.
                _config.AgentId = result["agentId"]?.ToString() ?? Guid.NewGuid().ToString();
                _config.EmpresaId = result["empresaId"] != null ? (int)result["empresaId"] : 0;
                _config.EmpresaNombre = result["empresaNombre"]?.ToString() ?? "Empresa";
                // Set just before Save because Load only accepts a saved file whose Activated is
                // true.
                _config.Activated = true;
                _config.Save();

                ShowMainPanel();
                StartService();
                AppendLog("Agente activado correctamente");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al activar: " + ex.Message + "\n\nVerifique la clave y la conexion a internet.",
                    "Error de activacion", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnActivate.Enabled = true;
                btnActivate.Text = "Activar";
            }
        }

        // ─── Menu Agente ───

        private void Reactivar()
        {
            var result = MessageBox.Show(
                "Esto detendra el agente y pedira una nueva clave de activacion.\n\n" +
                "Use esta opcion si cambio la configuracion desde el portal\n" +
                "o necesita conectar este agente a otra empresa.\n\n" +
                "Desea continuar?",
                "Reactivar agente", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            // The dialog offers only Yes and No, so anything but Yes leaves the agent untouched.
            if (result != DialogResult.Yes) return;

            // Detener servicio
            if (_service != null)
            {
                // Stopped and unsubscribed so that late log or status events from the old service
                // do not write into the log that is cleared below.
                _service.Stop();
                _service.OnLog -= AppendLog;
                _service.OnStatusChanged -= UpdateStatus;
                _service = null;
            }

            // Borrar config
            AgentConfig.Delete();
            // The file is gone, so Load falls back to app settings with Activated false. The About
            // box and panels then show the unactivated state.
            _config = AgentConfig.Load();

            // Limpiar log
            txtLog.Clear();

            // Mostrar panel de activacion
            ShowActivationPanel();
            // With _service now null, UpdateUI shows the stopped state.
            UpdateUI();
            // Appended after the clear, so this is the only line left in the log.
            AppendLog("Configuracion eliminada. Ingrese la nueva clave de activacion.");
        }

        // ─── Menu Ayuda ───

        private void MostrarAcercaDe()
        {
            // Company and agent id are shown only when activated; before that they may hold
            // nothing useful.
            var empresa = _config.Activated ? _config.EmpresaNombre : "(no activado)";
            var agentId = _config.Activated ? _config.AgentId : "-";
            var portal = _config.PortalUrl ?? "-";

            MessageBox.Show(
                "Digital Face Agent\n" +
                "Build: " + BuildTimestamp + "\n\n" +
                "Empresa: " + empresa + "\n" +
                "Agent ID: " + agentId + "\n" +
                "Portal: " + portal + "\n\n" +
                "WeldeMex - weldemex.tech",
                "Acerca de Digital Face Agent",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ─── Control servicio ───

        private void ToggleService()
        {
            // Before activation there is no service, so the tray and button toggles do nothing.
            if (_service == null) return;
            if (_service.IsRunning)
                _service.Stop();
            else
                _service.Start();
            UpdateUI();
        }

        private void UpdateUI()
        {
            // A missing service counts as not running.
            var running = _service?.IsRunning ?? false;
            btnStartStop.Text = running ? "Detener" : "Iniciar";
            mnuStartStop.Text = running ? "Detener" : "Iniciar";
            lblStatus.Text = running ? "Estado: Conectado" : "Estado: Detenido";
            lblStatus.ForeColor = running ? Color.Green : Color.Red;
            notifyIcon.Text = running ? "DigitalFace Agent - Conectado" : "DigitalFace Agent - Detenido";
        }

        private void UpdateStatus(string status)
        {
            // Service events may arrive on another thread. Invoke reruns this method on the UI
            // thread and blocks the caller until it finishes.
            if (InvokeRequired) { Invoke(new Action<string>(UpdateStatus), status); return; }
            lblStatus.Text = "Estado: " + status;
            UpdateUI();
        }

        private void AppendLog(string message)
        {
            if (InvokeRequired) { Invoke(new Action<string>(AppendLog), message); return; }
            txtLog.AppendText(message + Environment.NewLine);
            // Moving the caret to the end and scrolling keeps the newest line in view.
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.ScrollToCaret();
        }

        private void ShowForm()
        {
            Show();
            // Restores the window if it was minimized, and Activate brings it to the front after
            // Show.
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Only a close started by the user is cancelled. Other reasons, such as
                // Application.Exit or a system shutdown, close normally.
                e.Cancel = true;
                Hide();
                notifyIcon.ShowBalloonTip(2000, "DigitalFace Agent", "El agente sigue corriendo en segundo plano.", ToolTipIcon.Info);
            }
        }

        private void ExitApp()
        {
            _service?.Stop();
            // Hidden before exit so the tray icon does not linger after the process ends.
            notifyIcon.Visible = false;
            Application.Exit();
        }

        protected override void Dispose(bool disposing)
        {
            // components owns notifyIcon and trayMenu, so disposing it releases them.
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// menuStrip is added to Controls last, so docking places it at the top first. The two Fill
        /// panels share the rest, and their Visible flags decide which one shows. Inside pnlMain,
        /// pnlHeader is added after txtLog, so the header takes the top and the log fills below it.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.notifyIcon = new NotifyIcon(this.components);
            this.trayMenu = new ContextMenuStrip(this.components);
            this.mnuShow = new ToolStripMenuItem("Mostrar");
            this.mnuStartStop = new ToolStripMenuItem("Iniciar");
            this.mnuSep1 = new ToolStripSeparator();
            this.mnuExit = new ToolStripMenuItem("Salir");

            this.menuStrip = new MenuStrip();
            this.mnuAgente = new ToolStripMenuItem("Agente");
            this.mnuAgenteReactivar = new ToolStripMenuItem("Reactivar...");
            this.mnuAgenteReactivar.Image = null;
            this.mnuAgenteSalir = new ToolStripMenuItem("Salir");
            this.mnuAgente.DropDownItems.AddRange(new ToolStripItem[] {
                this.mnuAgenteReactivar,
                new ToolStripSeparator(),
                this.mnuAgenteSalir
            });
            this.mnuAyuda = new ToolStripMenuItem("Ayuda");
            this.mnuAyudaAcercaDe = new ToolStripMenuItem("Acerca de...");
            this.mnuAyuda.DropDownItems.Add(this.mnuAyudaAcercaDe);
            this.menuStrip.Items.AddRange(new ToolStripItem[] { this.mnuAgente, this.mnuAyuda });

            this.trayMenu.Items.AddRange(new ToolStripItem[] { this.mnuShow, this.mnuStartStop, this.mnuSep1, this.mnuExit });
            this.notifyIcon.ContextMenuStrip = this.trayMenu;
            this.notifyIcon.Text = "DigitalFace Agent";
            this.notifyIcon.Icon = this.Icon;
            this.notifyIcon.Visible = true;

            // Panel de activacion
            this.pnlActivation = new Panel();
            this.pnlActivation.Dock = DockStyle.Fill;
            this.pnlActivation.Padding = new Padding(20);
            this.lblActivationTitle = new Label();
            this.lblActivationTitle.Text = "DigitalFace Agent - Activacion";
            this.lblActivationTitle.Font = new Font("Segoe UI", 14, FontStyle.Bold);
            this.lblActivationTitle.Location = new Point(20, 20);
            this.lblActivationTitle.Size = new Size(400, 30);

            var lblKeyInfo = new Label();
            lblKeyInfo.Text = "Ingrese la clave de activacion generada desde el portal:";
            lblKeyInfo.Location = new Point(20, 70);
            lblKeyInfo.Size = new Size(400, 20);

            this.txtActivationKey = new TextBox();
            this.txtActivationKey.Location = new Point(20, 95);
            this.txtActivationKey.Size = new Size(350, 25);
            this.txtActivationKey.Font = new Font("Consolas", 11);

            this.btnActivate = new Button();
            this.btnActivate.Text = "Activar";
            this.btnActivate.Location = new Point(380, 93);
            this.btnActivate.Size = new Size(80, 28);

            this.pnlActivation.Controls.Add(this.lblActivationTitle);
            this.pnlActivation.Controls.Add(lblKeyInfo);
            this.pnlActivation.Controls.Add(this.txtActivationKey);
            this.pnlActivation.Controls.Add(this.btnActivate);

            // Panel principal
            this.pnlMain = new Panel();
            this.pnlMain.Dock = DockStyle.Fill;

            this.pnlHeader = new Panel();
            this.pnlHeader.Dock = DockStyle.Top;
            this.pnlHeader.Height = 95;
            this.pnlHeader.Width = 560;
            this.pnlHeader.Padding = new Padding(10, 10, 10, 5);

            this.lblEmpresa = new Label();
            this.lblEmpresa.Text = "Empresa: (no activado)";
            this.lblEmpresa.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            this.lblEmpresa.Location = new Point(10, 10);
            this.lblEmpresa.AutoSize = true;

            this.lblPortal = new Label();
            this.lblPortal.Text = "Portal: ";
            this.lblPortal.Location = new Point(10, 38);
            this.lblPortal.AutoSize = true;
            this.lblPortal.ForeColor = Color.Gray;

            this.lblStatus = new Label();
            this.lblStatus.Text = "Estado: Detenido";
            this.lblStatus.Location = new Point(10, 62);
            this.lblStatus.AutoSize = true;

            this.btnStartStop = new Button();
            this.btnStartStop.Text = "Iniciar";
            this.btnStartStop.Location = new Point(450, 58);
            this.btnStartStop.Size = new Size(90, 28);
            this.btnStartStop.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            this.pnlHeader.Controls.Add(this.lblEmpresa);
            this.pnlHeader.Controls.Add(this.lblPortal);
            this.pnlHeader.Controls.Add(this.lblStatus);
            this.pnlHeader.Controls.Add(this.btnStartStop);

            this.txtLog = new TextBox();
            this.txtLog.Multiline = true;
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = ScrollBars.Vertical;
            this.txtLog.Font = new Font("Consolas", 9);
            this.txtLog.Dock = DockStyle.Fill;

            this.pnlMain.Controls.Add(this.txtLog);
            this.pnlMain.Controls.Add(this.pnlHeader);

            // Form
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(560, 450);
            this.MinimumSize = new Size(480, 330);
            this.MainMenuStrip = this.menuStrip;
            this.Controls.Add(this.pnlActivation);
            this.Controls.Add(this.pnlMain);
            this.Controls.Add(this.menuStrip);
            this.Font = new Font("Segoe UI", 9);
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MaximizeBox = true;
            this.Name = "FrmMain";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "DigitalFace Agent";
        }

        // Controles
        private System.ComponentModel.IContainer components;
        private NotifyIcon notifyIcon;
        private ContextMenuStrip trayMenu;
        private ToolStripMenuItem mnuShow;
        private ToolStripMenuItem mnuStartStop;
        private ToolStripSeparator mnuSep1;
        private ToolStripMenuItem mnuExit;
        private MenuStrip menuStrip;
        private ToolStripMenuItem mnuAgente;
        private ToolStripMenuItem mnuAgenteReactivar;
        private ToolStripMenuItem mnuAgenteSalir;
        private ToolStripMenuItem mnuAyuda;
        private ToolStripMenuItem mnuAyudaAcercaDe;
        private Label lblStatus, lblEmpresa, lblPortal;
        private TextBox txtActivationKey;
        private Button btnActivate, btnStartStop;
        private TextBox txtLog;
        private Panel pnlActivation, pnlMain, pnlHeader;
        private Label lblActivationTitle;
    }
}
