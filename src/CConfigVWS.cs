/*
 * Shows a centred account form over the whole main canvas. loadXmlData fills static layout fields
 * shared by all instances. run builds the controls from them and adds the form, hidden, to the
 * main canvas. show fills the controls from one account and makes the form visible. OK builds a
 * new account from that account's MAC and user plus the edited values and passes it on; Abort only
 * hides the form.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Selsatia.Common.L10N;
using hs_client_framework;
using System.Xml;

namespace hs_client_quad_vWS
{
    /// <summary>
    /// Account setup popup. Call loadXmlData first, then run to build the visuals, then show for
    /// each account. OK hands the entered account to _onOk, Abort calls _onAbort.
    /// </summary>
    internal class CConfigVWS : Canvas, ILocalizable
    {
        /// <summary>
        /// Receives a new account object, never the one that was passed to show.
        /// </summary>
        public delegate void DelegateOnOk(TKSLoginData _data);

        /// <summary>
        /// Static, so they must be loaded before any instance's run. A later loadXmlData affects
        /// only forms built after it.
        /// </summary>
        private static int myWidth;
        private static int myHeight;
        /// <summary>
        /// GetAttribute gives null when ico is missing. That null makes run skip the background
        /// icon.
        /// </summary>
        private static string myBgIcon = "";
        private static CTextData myHeaderData;
        private static CTextData myUsernameLabelData;
        private static CTextData myUsernameData;
        private static CTextData myPasswordLabelData;
        private static CTextData myPasswordData;
        private static CButtonData myMainStationData;
        private static CButtonData mySendMuteData;
        private static CButtonData myBtnOkData;
        private static CButtonData myBtnAbortData;

        private Canvas baseCanvas;
        private CText myHeader;
        private CText myUsernameLabel;
        private CText myPasswordLabel;
        private TextBox myUsername;
        private PasswordBox myPassword;
        private ToggleButton myMainStation;
        private ToggleButton mySendMute;
        /// <summary>
        /// The account last shown. callOk takes the MAC and QCUser from it, since the form edits
        /// only the user name, password and the two flags.
        /// </summary>
        private TKSLoginData myData;

        /// <summary>
        /// callOk and callAbort call these without a null check, so both must be set before a
        /// button can be pressed.
        /// </summary>
        public DelegateOnOk _onOk;
        public CButton.DelegateOnClick _onAbort;

        public CConfigVWS()
        {
        }

        /// <summary>
        /// Reads size, icon and child elements until the matching end tag.
        /// </summary>
        public static void loadXmlData(XmlReader _xml)
        {
            // A missing width or height attribute makes int.Parse throw.
            myWidth = int.Parse(_xml.GetAttribute("width"));
            myHeight = int.Parse(_xml.GetAttribute("height"));
            myBgIcon = _xml.GetAttribute("ico");
            // An empty element has no children and no end tag, so reading on would consume the
            // elements that follow it.
            if (!_xml.IsEmptyElement)
            {
                // Stopping at this element's own end tag leaves the reader there, so the caller's
                // read continues after it.
                string endTag = _xml.Name;
                while (_xml.Read())
                {
                    if (_xml.NodeType == XmlNodeType.EndElement && _xml.Name == endTag) break;
                    else if (_xml.NodeType == XmlNodeType.Element)
                    {
                        // Unknown element names are skipped. A repeated name replaces the earlier
                        // data.
                        switch (_xml.Name)
                        {
                            case "header":
                                myHeaderData = new CTextData(_xml);
                                break;
                            case "label_username":
                                myUsernameLabelData = new CTextData(_xml);
                                break;
                            case "username":
                                myUsernameData = new CTextData(_xml);
                                break;
                            case "label_password":
                                myPasswordLabelData = new CTextData(_xml);
                                break;
                            case "password":
                                myPasswordData = new CTextData(_xml);
                                break;
                            case "btn_main_station":
                                myMainStationData = new CButtonData(_xml);
                                break;
                            case "btn_send_mute":
                                mySendMuteData = new CButtonData(_xml);
                                break;
                            case "btn_ok":
                                myBtnOkData = new CButtonData(_xml);
                                break;
                            case "btn_abort":
                                myBtnAbortData = new CButtonData(_xml);
                                break;
                        }
                    }
                }
            }
        }

        public void run()
        {
            try
            {
                this.Width = CQuadEnvironment._item.mainCanvas.Width;
                this.Height = CQuadEnvironment._item.mainCanvas.Height;
                this.SetValue(Canvas.TopProperty, 0.0);
                this.SetValue(Canvas.LeftProperty, 0.0);
                // A transparent brush, unlike no background, is hit-tested, so clicks anywhere
                // outside the box land on this full-size canvas and not on the controls beneath
                // it.
                this.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

                baseCanvas = new Canvas();
                baseCanvas.Width = myWidth;
                baseCanvas.Height = myHeight;
                // Centres the box. For a 1024 by 768 canvas and a 400 by 300 box, top = (768 -
                // 300) / 2 = 234 and left = (1024 - 400) / 2 = 312.
                baseCanvas.SetValue(Canvas.TopProperty, (this.Height - myHeight) / 2);
                baseCanvas.SetValue(Canvas.LeftProperty, (this.Width - myWidth) / 2);

                if (myBgIcon != null) CIconVector.create(myBgIcon, myWidth, myHeight, baseCanvas);
                myHeader = CText.create(myHeaderData, baseCanvas);
                myUsernameLabel = CText.create(myUsernameLabelData, baseCanvas);
                myPasswordLabel = CText.create(myPasswordLabelData, baseCanvas);
                myUsername = new TextBox();
                // Only the position and size of the username and password data are used here. The
                // toggle texts are set in Localize.
                placeField(myUsername, myUsernameData);
                myPassword = new PasswordBox();
                placeField(myPassword, myPasswordData);
                myMainStation = new ToggleButton();
                placeField(myMainStation, myMainStationData);
                mySendMute = new ToggleButton();
                placeField(mySendMute, mySendMuteData);
                CButton.create(myBtnOkData, baseCanvas, callOk);
                CButton.create(myBtnAbortData, baseCanvas, callAbort);
                // Called only after every control it writes to exists.
                Localize();

                this.Visibility = Visibility.Hidden;
                this.Children.Add(baseCanvas);
                // Being a child of the main canvas is what lets the host's language switch find
                // this form as an ILocalizable.
                CQuadEnvironment._item.mainCanvas.Children.Add(this);
            }
            catch (Exception ex)
            {
                // An exception stops building at that step and is only logged, so later calls can
                // meet controls that are still null.
                CLog.logError(this.GetType().FullName, ex);
            }
        }

        private void placeField(Control _field, CButtonData _data)
        {
            _field.Width = _data.myWidth;
            _field.Height = _data.myHeight;
            // Canvas.TopProperty holds a double, and SetValue rejects a boxed int, hence the casts
            // here and the 0.0 in run.
            _field.SetValue(Canvas.TopProperty, (double)_data.myTop);
            _field.SetValue(Canvas.LeftProperty, (double)_data.myLeft);
            baseCanvas.Children.Add(_field);
        }

        /// <summary>
        /// Each call overwrites the controls, so input that was aborted earlier does not carry
        /// over.
        /// </summary>
        public void show(TKSLoginData _data)
        {
            myData = _data;
            myUsername.Text = _data.Username;
            myPassword.Password = _data.Password;
            myMainStation.IsChecked = _data.CanBringToFront;
            mySendMute.IsChecked = _data.SendMute;
            this.Visibility = Visibility.Visible;
        }

        public void hide()
        {
            this.Visibility = Visibility.Collapsed;
        }

        private void callOk()
        {
            // The form is hidden before the callback runs, so the callback may show it again.
            hide();
            TKSLoginData _result = new TKSLoginData(myData.MAC, myData.QCUser, myUsername.Text, myPassword.Password);
            // IsChecked is a nullable bool, so an indeterminate state counts as false.
            _result.CanBringToFront = myMainStation.IsChecked == true;
            _result.SendMute = mySendMute.IsChecked == true;
            _onOk(_result);
        }

        private void callAbort()
        {
            hide();
            _onAbort();
        }

        /// <summary>
        /// Translates the header, the labels and the toggle buttons again after a language change.
        /// </summary>
        public void Localize()
        {
            // The stored keys are assigned again, not the translated text, so each call translates
            // in the current language. The toggles are plain WPF buttons and get their text
            // translated here.
            myHeader._text = myHeaderData.myText;
            myUsernameLabel._text = myUsernameLabelData.myText;
            myPasswordLabel._text = myPasswordLabelData.myText;
            myMainStation.Content = CTranslate.translate(myMainStationData.myText);
            mySendMute.Content = CTranslate.translate(mySendMuteData.myText);
        }
    }
}
