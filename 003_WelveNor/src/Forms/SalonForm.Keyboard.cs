using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WelveNor.Ui;

namespace WelveNor.Forms
{
    /// <summary>
    /// Teclado de la ventana principal: teclas globales primero, luego las del modo activo
    /// (Salón: cuenta y cobro; Domicilio/Mostrador: colas) y al final el número tecleado.
    /// También la recarga: F6, "Actualizar" y los timers de auto-refresco y conectividad.
    /// </summary>
    public sealed partial class SalonForm
    {
        /// <summary>Modo de foco actual (Salón / Domicilio / Mostrador).</summary>
        private SalonOperationMode _mode = SalonOperationMode.Salon;

        /// <summary>
        /// Número tecleado (teclado o numpad del widget Operación): mesa en Salón, pedido en las
        /// colas. Lo guarda la ventana y lo muestran el widget y la barra de atajos.
        /// </summary>
        private string _keyBuffer = string.Empty;

        private System.Windows.Forms.Timer _autoRefreshTimer;
        private System.Windows.Forms.Timer _connectivityTimer;

        private void WireKeyboard()
        {
            _operation.DigitPressed += digit => SetKeyBuffer(_keyBuffer + digit);
            _operation.BackspaceRequested += delegate { DropLastBufferDigit(); };
            _operation.ClearRequested += delegate { SetKeyBuffer(string.Empty); };
            _operation.EnterRequested += delegate { DispatchKey(Keys.Enter); };
            _workspace.SessionUpdated += delegate
            {
                _hintsBar.MenuSessionActive = _workspace.MenuKeyboardEnabled;
                _hintsBar.WorkflowStep = _workspace.WorkflowStep;
            };

            _sidebar.RefreshClicked += delegate { ReloadData(); };
            _autoRefreshTimer = new System.Windows.Forms.Timer { Interval = SalonPerformanceSettings.AutoRefreshIntervalMs };
            _autoRefreshTimer.Tick += delegate { ReloadData(); };
            _connectivityTimer = new System.Windows.Forms.Timer { Interval = SalonPerformanceSettings.ConnectivityIntervalMs };
            // El ping (hasta 3 s) va fuera del hilo de la UI; StateChanged llega desde ese hilo.
            _connectivityTimer.Tick += delegate
            {
                if (_offline.ShouldRecheckConnectivity(SalonPerformanceSettings.ConnectivityIntervalMs / 1000))
                    ThreadPool.QueueUserWorkItem(_ => _offline.RecheckConnectivity());
            };
            Shown += delegate
            {
                _autoRefreshTimer.Start();
                _connectivityTimer.Start();
            };
            Disposed += delegate
            {
                _autoRefreshTimer.Dispose();
                _connectivityTimer.Dispose();
            };
            WireKiosk();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            return DispatchKey(keyData) || base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Reparte una tecla; true si alguien la usó.</summary>
        private bool DispatchKey(Keys keyData)
        {
            if (HandleGlobalKey(keyData))
                return true;
            bool handled = _mode == SalonOperationMode.Salon
                ? HandleSessionKey(keyData) || HandleChargeKey(keyData)
                : HandleQueueKey(keyData);
            return handled || !IsDeliveryDraftActive && HandleTypedKey(keyData);
        }

        /// <summary>
        /// Lo tecleado llega como carácter (KeyPreview), sea cual sea la distribución del teclado:
        /// borrador del pedido telefónico, búsqueda del menú, `−` `*` `/` y dígitos al número.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            e.Handled = DispatchChar(e.KeyChar);
            base.OnKeyPress(e);
        }

        private bool DispatchChar(char c)
        {
            if (char.IsControl(c))
                return false;
            if (IsDeliveryDraftActive)
                return HandleDraftChar(c);
            if (_mode == SalonOperationMode.Salon && HandleSessionChar(c))
                return true;
            if (IsTypingElsewhere() || !SalonMenuKeyboard.IsTypingKey(c))
                return false;
            switch (c)
            {
                case '-': SetMode(SalonOperationMode.Salon); return true;
                case '*': SetMode(SalonOperationMode.Delivery); return true;
                case '/': SetMode(SalonOperationMode.Counter); return true;
            }
            if (!char.IsDigit(c))
                return false;
            SetKeyBuffer(_keyBuffer + c);
            return true;
        }

        /// <summary>Teclas válidas en cualquier modo.</summary>
        private bool HandleGlobalKey(Keys keyData)
        {
            if (keyData == Keys.F6)
            {
                ReloadData();
                return true;
            }
            if (keyData == Keys.F10) { OpenCashRegister(); return true; }
            if (keyData == Keys.F9) { CloseCashRegister(CurrentCashRegister()); return true; }
            if (keyData == (Keys.Control | Keys.Shift | Keys.T)) { OpenTerminalSetup(); return true; }
            if (keyData == (Keys.Control | Keys.Shift | Keys.L)) { OpenLayoutTools(); return true; }
            // En Domicilio F11 es "Anular" (colas).
            if (keyData == Keys.F11 && _mode != SalonOperationMode.Delivery)
            {
                SetKioskMode(!_kioskActive);
                return true;
            }
            // Con un número tecleado, Enter/Backspace/Esc son del número y no del modo.
            if (_keyBuffer.Length == 0 || IsTypingElsewhere())
                return false;
            switch (keyData)
            {
                case Keys.Enter:
                    SubmitKeyBuffer();
                    return true;
                case Keys.Back:
                    DropLastBufferDigit();
                    return true;
                case Keys.Escape:
                    SetKeyBuffer(string.Empty);
                    return true;
            }
            return false;
        }

        /// <summary>Lo que ningún modo tomó: `−` `*` `/` del numpad cambian el modo de foco y Esc sale del modo terminal.</summary>
        private bool HandleTypedKey(Keys keyData)
        {
            if (keyData == Keys.Escape && _kioskActive)
            {
                SetKioskMode(false);
                return true;
            }
            if (IsTypingElsewhere())
                return false;
            switch (keyData)
            {
                case Keys.Subtract:
                    SetMode(SalonOperationMode.Salon);
                    return true;
                case Keys.Multiply:
                    SetMode(SalonOperationMode.Delivery);
                    return true;
                case Keys.Divide:
                    SetMode(SalonOperationMode.Counter);
                    return true;
            }
            return false;
        }

        /// <summary>Enter: abre o elige la mesa N en Salón, el pedido N en las colas.</summary>
        private void SubmitKeyBuffer()
        {
            string number = _keyBuffer;
            SetKeyBuffer(string.Empty);
            if (_mode == SalonOperationMode.Salon)
                OpenOrSelectTableByNumber(number);
            else
                SelectQueueOrderByNumber(number);
        }

        private void DropLastBufferDigit()
        {
            if (_keyBuffer.Length > 0)
                SetKeyBuffer(_keyBuffer.Substring(0, _keyBuffer.Length - 1));
        }

        private void SetKeyBuffer(string value)
        {
            _keyBuffer = value ?? string.Empty;
            _operation.Buffer = _keyBuffer;
            _hintsBar.Buffer = _keyBuffer;
        }

        /// <summary>Un cuadro de texto con foco o un diálogo abierto se quedan con lo tecleado.</summary>
        private bool IsTypingElsewhere()
        {
            Control focused = ActiveControl;
            while (focused is ContainerControl container && container.ActiveControl != null)
                focused = container.ActiveControl;
            return focused is TextBoxBase
                || Application.OpenForms.Cast<Form>().Any(f => f != this && f.Visible && f.Modal);
        }
    }
}
