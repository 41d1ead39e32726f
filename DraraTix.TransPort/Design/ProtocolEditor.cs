/*
 * Gives the Protocol component a designer with a verb menu: one verb opens a wizard over the whole
 * component, and six verbs switch the transfer protocol and its XModem or YModem mode in one
 * click. Each verb's Checked state mirrors the component. SetChecks keeps it current and runs
 * whenever the host reads Verbs, after each verb handler, and when the change service reports a
 * change to the component or to its XModem, YModem or ZModem option objects. Initialize subscribes
 * to that service and Dispose unsubscribes, so the two bracket the designer's life. Handlers write
 * straight to the component and then call RaiseComponentChanged, which feeds back into
 * ComponentChanged here.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace DraraTix.TransPort.Design
{
    #region ProtocolEditor
    /// <summary>
    /// Designer verbs for the Protocol component.
    /// </summary>
    public class ProtocolEditor : ComponentDesigner
    {
        #region Private Members
        /// <summary>
        /// The wizard verb; SetChecks never touches its Checked state, so it stays a plain command.
        /// </summary>
        private DesignerVerb _Protocol = null;
        /// <summary>
        /// Mode verbs are kept in fields so SetChecks can toggle their Checked flags; DesignerVerb
        /// derives from MenuCommand, which is why the casts there succeed.
        /// </summary>
        private DesignerVerb _XModem = null;
        private DesignerVerb _XModemCrc = null;
        private DesignerVerb _XModem1K = null;
        private DesignerVerb _YModem = null;
        private DesignerVerb _YModemG = null;
        private DesignerVerb _ZModem = null;
        /// <summary>
        /// Built once in the constructor and returned as the same object by every read of Verbs;
        /// only the Checked flags of its entries change.
        /// </summary>
        private DesignerVerbCollection _verbCollection = null;
        #endregion
        
        #region Constructor
        public ProtocolEditor() : base()
        {
            _Protocol  = new DesignerVerb("Edit Protocol...", new System.EventHandler(this.onProtocol));
            _XModem    = new DesignerVerb("XModem", new System.EventHandler(this.onXModem));
            _XModemCrc = new DesignerVerb("XModem CRC", new System.EventHandler(this.onXModemCrc));
            _XModem1K  = new DesignerVerb("XModem 1K", new System.EventHandler(this.onXModem1K));
            _YModem    = new DesignerVerb("YModem", new System.EventHandler(this.onYModem));
            _YModemG   = new DesignerVerb("YModem G", new System.EventHandler(this.onYModemG));
            _ZModem    = new DesignerVerb("ZModem", new System.EventHandler(this.onZModem));
            
            // Array order sets the order the host shows the verbs in: the wizard first, then the
            // XModem, YModem and ZModem variants.
            DesignerVerb[] verbs = { _Protocol, 
                                     _XModem, _XModemCrc, _XModem1K,
                                     _YModem, _YModemG,
                                     _ZModem };

            _verbCollection = new DesignerVerbCollection(verbs);
        }
        #endregion

        #region Disposer
        /// <summary>
        /// Unhooks the handler that Initialize attached; the change service keeps a delegate to
        /// this designer, so without this it would go on calling ComponentChanged after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            IComponentChangeService cs = GetService(typeof(IComponentChangeService)) as IComponentChangeService;
            if (null != cs)
            {
                cs.ComponentChanged -= new ComponentChangedEventHandler(ComponentChanged);           
            }

            base.Dispose (disposing);
        }
        #endregion
        #region Verbs
        /// <summary>
        /// Recomputes the check marks on every read, so the host shows the current protocol even
        /// when properties were changed in the property grid rather than through a verb.
        /// </summary>
        public override DesignerVerbCollection Verbs
        {
            get
            {
                Protocol comp = Component as Protocol;
                if (null != comp)
                {
                    this.SetChecks(comp);
                }

                return _verbCollection;
            }
        }
        #endregion

        #region Initializer
        /// <summary>
        /// base.Initialize runs first because it binds Component and the site that GetService
        /// resolves through; the subscription afterwards lets ComponentChanged keep the check marks
        /// in step.
        /// </summary>
        public override void Initialize(IComponent component)
        {
            base.Initialize (component);
            IComponentChangeService cs = (IComponentChangeService)GetService(typeof(IComponentChangeService));
            cs.ComponentChanged += new ComponentChangedEventHandler(ComponentChanged);
        }
        #endregion

        #region SetChecks
        /// <summary>
        /// Clears all six mode verbs and then checks at most one, chosen by TransferProtocol and,
        /// for XModem and YModem, by the sub-object's Mode. Example: TransferProtocol XModem with
        /// Mode XModemCrc leaves only the XModem CRC verb checked. If the mode matches none of the
        /// listed values, no verb is checked.
        /// </summary>
        private void SetChecks(Protocol protocolComponent)
        {
            MenuCommand command = _XModem as MenuCommand;
            command.Checked = false;
            
            command = _XModemCrc as MenuCommand;
            command.Checked = false;

            command = _XModem1K as MenuCommand;
            command.Checked = false;

            command = _YModem as MenuCommand;
            command.Checked = false;
            
            command = _YModemG as MenuCommand;
            command.Checked = false;

            command = _ZModem as MenuCommand;
            command.Checked = false;

            // A TransferProtocol value outside these three cases leaves every mode verb cleared.
            switch(protocolComponent.TransferProtocol)
            {
                case Protocol.ProtocolType.XModem:
                    if (XModemMode.XModem == protocolComponent.XModem.Mode)
                    {
                        command = _XModem as MenuCommand;
                        command.Checked = true;                        
                    }
                    else if (XModemMode.XModemCrc == protocolComponent.XModem.Mode)
                    {
                        command = _XModemCrc as MenuCommand;
                        command.Checked = true;                        
                    }
                    else if (XModemMode.XModem1K == protocolComponent.XModem.Mode)
                    {
                        command = _XModem1K as MenuCommand;
                        command.Checked = true;                        
                    }
                    break;
                case Protocol.ProtocolType.YModem:
                    if (YModemMode.YModem == protocolComponent.YModem.Mode)
                    {
                        command = _YModem as MenuCommand;
                        command.Checked = true;
                    }
                    else if (YModemMode.YModemG == protocolComponent.YModem.Mode)
                    {
                        command = _YModemG as MenuCommand;
                        command.Checked = true;
                    }
                    break;
                // ZModem has a single verb, so it is checked from TransferProtocol alone without
                // looking at the ZModem options.
                case Protocol.ProtocolType.ZModem:
                    command = _ZModem as MenuCommand;
                    command.Checked = true;
                    break;
            }
        }
        #endregion
        
        #region Verb Handlers
        /// <summary>
        /// Opens the wizard on the component. On OK it copies each setting from the wizard's
        /// Options back onto the component, then reports each of the nine properties to the change
        /// service by name so the designer records the edit. Cancel leaves the component untouched.
        /// </summary>
        private void onProtocol(object sender, EventArgs e)
        {
            Protocol p = Component as Protocol;
            if (null != p)
            {
                // Launch the wizard
                ProtocolWizard wizard = new ProtocolWizard();
                wizard.Options = p;
                if (System.Windows.Forms.DialogResult.OK == wizard.ShowDialog())
                {
                    p.Filename = wizard.Options.Filename;
                    p.HandshakeTimeout = wizard.Options.HandshakeTimeout;
                    p.MaxErrors = wizard.Options.MaxErrors;
                    p.Port = wizard.Options.Port;
                    p.ReplyTimeout = wizard.Options.ReplyTimeout;
                    p.TransferProtocol = wizard.Options.TransferProtocol;
                    p.XModem = wizard.Options.XModem;
                    p.YModem = wizard.Options.YModem;
                    p.ZModem = wizard.Options.ZModem;

                    RaiseComponentChanged(TypeDescriptor.GetProperties(p)["Filename"], p.Filename, wizard.Options.Filename);
                    RaiseComponentChanged(TypeDescriptor.GetProperties(p)["HandshakeTimeout"], p.HandshakeTimeout, wizard.Options.HandshakeTimeout);
                    RaiseComponentChanged(TypeDescriptor.GetProperties(p)["MaxErrors"], p.MaxErrors, wizard.Options.MaxErrors);
                    RaiseComponentChanged(TypeDescriptor.GetProperties(p)["Port"], p.Port, wizard.Options.Port);
                    RaiseComponentChanged(TypeDescriptor.GetProperties(p)["ReplyTimeout"], p.ReplyTimeout, wizard.Options.ReplyTimeout);
                    RaiseComponentChanged(TypeDescriptor.GetProperties(p)["TransferProtocol"], p.TransferProtocol, wizard.Options.TransferProtocol);
                    RaiseComponentChanged(TypeDescriptor.GetProperties(p)["XModem"], p.XModem, wizard.Options.XModem);
                    RaiseComponentChanged(TypeDescriptor.GetProperties(p)["YModem"], p.YModem, wizard.Options.YModem);
                    RaiseComponentChanged(TypeDescriptor.GetProperties(p)["ZModem"], p.ZModem, wizard.Options.ZModem);
                } 
            }        
        }

        /// <summary>
        /// Selects plain XModem. It sets both the protocol and the XModem mode because SetChecks
        /// needs both to pick this verb, then refreshes the checks and reports the change.
        /// </summary>
        private void onXModem(object sender, EventArgs e)
        {
            Protocol p = Component as Protocol;
            if (null != p)
            {
                p.TransferProtocol      = Protocol.ProtocolType.XModem;
                p.XModem.Mode           = XModemMode.XModem;
                this.SetChecks(p);
                // RaiseComponentChanged goes through the change service, which raises
                // ComponentChanged and so runs the handler below, refreshing the checks once more.
                RaiseComponentChanged(TypeDescriptor.GetProperties(p)["ProtocolType"], null, Protocol.ProtocolType.XModem);
            }        
        }
        /// <summary>
        /// Same pattern as onXModem with Mode XModemCrc; the value reported is still the XModem
        /// protocol.
        /// </summary>
        private void onXModemCrc(object sender, EventArgs e)
        {
            Protocol p = Component as Protocol;
            if (null != p)
            {
                p.TransferProtocol      = Protocol.ProtocolType.XModem;
                p.XModem.Mode           = XModemMode.XModemCrc;
                this.SetChecks(p);
                 RaiseComponentChanged(TypeDescriptor.GetProperties(p)["ProtocolType"], null, Protocol.ProtocolType.XModem);
            }        
        }
        /// <summary>
        /// Same pattern with Mode XModem1K.
        /// </summary>
        private void onXModem1K(object sender, EventArgs e)
        {
            Protocol p = Component as Protocol;
            if (null != p)
            {
                p.TransferProtocol      = Protocol.ProtocolType.XModem;
                p.XModem.Mode           = XModemMode.XModem1K;
                this.SetChecks(p);
                RaiseComponentChanged(TypeDescriptor.GetProperties(p)["ProtocolType"], null, Protocol.ProtocolType.XModem);
            }        
        }

        /// <summary>
        /// Selects plain YModem by setting the protocol and the YModem sub-object's mode.
        /// </summary>
        private void onYModem(object sender, EventArgs e)
        {
            Protocol p = Component as Protocol;
            if (null != p)
            {
                p.TransferProtocol      = Protocol.ProtocolType.YModem;
                p.YModem.Mode           = YModemMode.YModem;
                this.SetChecks(p);
                RaiseComponentChanged(TypeDescriptor.GetProperties(p)["ProtocolType"], null, Protocol.ProtocolType.YModem);
            }        
        }

        /// <summary>
        /// Selects YModem G; like the other YModem verb, it reports the YModem protocol value.
        /// </summary>
        private void onYModemG(object sender, EventArgs e)
        {
            Protocol p = Component as Protocol;
            if (null != p)
            {
                p.TransferProtocol      = Protocol.ProtocolType.YModem;
                p.YModem.Mode           = YModemMode.YModemG;
                this.SetChecks(p);
                RaiseComponentChanged(TypeDescriptor.GetProperties(p)["ProtocolType"], null, Protocol.ProtocolType.YModem);
            }        
        }

        /// <summary>
        /// ZModem has no mode to set, so only TransferProtocol changes before the checks refresh.
        /// </summary>
        private void onZModem(object sender, EventArgs e)
        {
            Protocol p = Component as Protocol;
            
            if (null != p)
            {
                p.TransferProtocol      = Protocol.ProtocolType.ZModem;
                this.SetChecks(p);
                
                RaiseComponentChanged(TypeDescriptor.GetProperties(p)["ProtocolType"], null, Protocol.ProtocolType.ZModem);
            }        
        }

        #endregion
        #region Component Changed
        
        /// <summary>
        /// Filters change notifications down to this designer's component and its three option
        /// objects, because the service reports changes for every component on the design surface;
        /// other changes are ignored.
        /// </summary>
        public void ComponentChanged(object sender, ComponentChangedEventArgs e)
        {
            if (!(Component is Protocol))
                return;

            if (e.Component == Component || 
                e.Component == ((Protocol)Component).XModem ||
                e.Component == ((Protocol)Component).YModem ||
                e.Component == ((Protocol)Component).ZModem)
            {
                Protocol p = (Protocol)Component;            
                // Reading Verbs also refreshes the checks through its getter; the count test skips
                // the work when there are no verbs.
                DesignerVerbCollection verbs = this.Verbs;
                if ((null != verbs) && (verbs.Count > 0))
                {
                    SetChecks(p);
                }
            }
        }
        #endregion
    }
    #endregion
}
