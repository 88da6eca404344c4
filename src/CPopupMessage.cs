/*
 * Shows a modal text popup that is centered over a given canvas and pages long text through a
 * fixed set of body text items. onDesignData reads the layout from XML, run builds the visuals
 * hidden, and onStart positions the popup and starts text measuring. Measuring is a callback
 * chain: each body text item reports how much text fitted on one line, and onSliceComplete records
 * line boundaries until the text is used up, then shows the first page. The up and down buttons
 * page through those recorded lines, and the OK button hides the popup.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selsatia.Common.L10N;
using hs_client_framework;
using System.Xml;

namespace hs_client_quad_vWS
{
    internal class CPopupMessage : Canvas, ILocalizable
    {
        private string myBgIcon = "";
        private CIconVector bgIcon;
        private CButtonData myBtnOkData;
        private CButtonData myBtnDownData;
        private CButtonData myBtnUpData;
        private CButton myBtnOk;
        private CButton myBtnDown;
        private CButton myBtnUp;
        private int myWidth;
        private int myHeight;
        private Canvas baseCanvas;
        private CTextData myHeaderData;
        private CText myHeader;
        private List<CTextData> myBodyListData;
        private List<CText> myBodyList;
        private string bodyValue;
        /// <summary>
        /// Character offset in bodyValue where the next unmeasured text starts; it only moves
        /// forward during one measuring pass.
        /// </summary>
        private int bodyPos;
        private int bodyLinePos;
        /// <summary>
        /// Start offsets of each line in bodyValue, always starting with 0, with the end of the
        /// last line as the final entry. So the number of lines is sliceList.Count - 1.
        /// </summary>
        private List<int> sliceList;
        /// <summary>
        /// Index of the line shown in the first body text item while paging.
        /// </summary>
        private int topBodyPos;
        private int bodyCase;
        /// <summary>
        /// Full-window canvas kept under the popup. Its background is transparent but not null, so
        /// in WPF it still takes mouse input and blocks clicks on the controls behind it.
        /// </summary>
        private Canvas blockingCanvas;
        /// <summary>
        /// Untranslated body text, kept so Localize can measure it again. It is null while the
        /// popup is closed.
        /// </summary>
        private string l10nKeyBody;

        public CPopupMessage()
        {
        }

        /// <summary>
        /// Reads width, height and ico from the current element, then reads child elements until
        /// the matching end tag. Each "body" child adds one body line item, while each button and
        /// the header keep only the last one read. This must run before run(), which builds
        /// controls from this data.
        /// </summary>
        public void onDesignData(XmlReader _xml)
        {
            myBodyListData = new List<CTextData>();
            myBodyList = new List<CText>();
            sliceList = new List<int>();

            myWidth = int.Parse(_xml.GetAttribute("width"));
            myHeight = int.Parse(_xml.GetAttribute("height"));
            myBgIcon = _xml.GetAttribute("ico");
            if (!_xml.IsEmptyElement)
            {
                string endTag = _xml.Name;
                while (_xml.Read())
                {
                    if (_xml.NodeType == XmlNodeType.EndElement && _xml.Name == endTag) break;
                    else if (_xml.NodeType == XmlNodeType.Element)
                    {
                        switch (_xml.Name)
                        {
                            case "btn_ok":
                                myBtnOkData = new CButtonData(_xml);
                                break;
                            case "btn_up":
                                myBtnUpData = new CButtonData(_xml);
                                break;
                            case "btn_down":
                                myBtnDownData = new CButtonData(_xml);
                                break;
                            case "header":
                                myHeaderData = new CTextData(_xml);
                                break;
                            case "body":
                                myBodyListData.Add(new CTextData(_xml));
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needs run() to have been called first, because it uses baseCanvas and the buttons. The
        /// popup becomes visible only later, when measuring finishes.
        /// </summary>
        public void onStart(Canvas _quad, string _header, string _body)
        {
            l10nKeyBody = _body;
            try
            {
                // Only the first call creates the blocking layer and attaches it and the popup to
                // the main canvas. Adding the blocking layer first puts the popup on top of it.
                if (blockingCanvas == null)
                {
                    blockingCanvas = new Canvas();
                    blockingCanvas.Width = CQuadEnvironment._item.mainCanvas.Width;
                    blockingCanvas.Height = CQuadEnvironment._item.mainCanvas.Height;
                    blockingCanvas.SetValue(Canvas.TopProperty, 0.0);
                    blockingCanvas.SetValue(Canvas.LeftProperty, 0.0);
                    blockingCanvas.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
                    blockingCanvas.Visibility = Visibility.Hidden;

                    CQuadEnvironment._item.mainCanvas.Children.Add(blockingCanvas);
                    CQuadEnvironment._item.mainCanvas.Children.Add(this);
                }

                // Centers the popup on _quad, offset by the position of _quad's parent, which must
                // be a Canvas. For example, a quad 400 wide and a popup 300 wide gives the
                // parent's left plus 50.
                double _left = Canvas.GetLeft((Canvas)_quad.Parent) + (_quad.Width - myWidth) / 2;
                double _top = Canvas.GetTop((Canvas)_quad.Parent) + (_quad.Height - myHeight) / 2;
                baseCanvas.SetValue(Canvas.TopProperty, _top);
                baseCanvas.SetValue(Canvas.LeftProperty, _left);

                if (myHeader != null) myHeader._text = _header;
                myBtnUp._active = false;
                myBtnDown._active = false;

                CalculateText(l10nKeyBody);
            }
            catch (Exception ex)
            {
                CLog.logError(this.GetType().FullName, ex);
            }
        }

        /// <summary>
        /// Translates the key and cuts the result to at most 1000 characters. It then resets the
        /// line state and asks the first body item to fit up to 80 characters, with onSliceComplete
        /// as the callback. Measuring only starts when there are at least two body items.
        /// </summary>
        private void CalculateText(string body)
        {
            sliceList.Clear();
            string _text = CTranslate.translate(body);
            if (_text.Length <= 1000)
            {
                bodyValue = _text;
            }
            else
            {
                bodyValue = _text.Substring(0, 1000);
            }
            bodyPos = 0;
            bodyCase = 0;
            sliceList.Add(0);
            topBodyPos = bodyPos;
            bodyLinePos = 0;
            if (myBodyList.Count > 1)
                myBodyList[0].setMultilineText(bodyValue.Substring(0, Math.Min(80, bodyValue.Length)), onSliceComplete);
        }

        /// <summary>
        /// _text is the part that fitted on one line. Its position is searched for in the rest of
        /// bodyValue, and bodyPos is moved past it or past its first line break. An empty _text, or
        /// reaching the end of bodyValue, ends measuring and shows the first page.
        /// </summary>
        public void onSliceComplete(string _text)
        {
            try
            {
                bool slicingDone = true;
                if (_text.Length > 0)
                {
                    int _firstIndex = bodyValue.Substring(bodyPos).IndexOf(_text);
                    // A line break inside the fitted text ends the line there. The next line
                    // starts after the two-character break, counted from the match.
                    int _index = _text.IndexOf("\r\n");

                    if (_index >= 0 && _index < _text.Length)
                    {
                        bodyPos += _firstIndex + _index + 2;
                        // Spaces right after a line break are skipped, so the next line does not
                        // start with them.
                        for (; _text.Substring(_index + 2).IndexOf(' ') == 0 && _index < _text.Length; _index++, bodyPos++) ;
                        sliceList.Add(bodyPos);
                        // Each further line break that directly follows adds another, empty, line
                        // boundary.
                        while (_text.Substring(_index + 2).IndexOf("\r\n") == 0 && _index < _text.Length)
                        {
                            _index += 2;
                            bodyPos += 2;
                            for (; _text.Substring(_index + 2).IndexOf(' ') == 0 && _index < _text.Length; _index++, bodyPos++) ;
                            sliceList.Add(bodyPos);
                        }
                        
                    }
                    else
                    {
                        // For example, bodyValue "Hello\r\nWorld" first reports "Hello\r\nWorld",
                        // so bodyPos becomes 0 + 5 + 2 = 7. It then reports "World", so bodyPos
                        // becomes 12 and sliceList becomes [0, 7, 12].
                        bodyPos += _firstIndex + _text.Length;
                        sliceList.Add(bodyPos);
                    }

                    if (bodyPos < bodyValue.Length)
                    {
                        slicingDone = false;
                        // Switches between body items 0 and 1 for each measuring request. The next
                        // request passes up to 160 characters starting at bodyPos.
                        bodyCase = Math.Abs(bodyCase - 1);
                        myBodyList[bodyCase].setMultilineText(bodyValue.Substring(bodyPos, Math.Min(160, bodyValue.Length - bodyPos)), onSliceComplete);
                    }
                }
                if (slicingDone) showFirstPage();
            }
            catch (System.Exception ex)
            {
                CLog.logError(this.GetType().FullName, ex);
            }
        }

        private void showFirstPage()
        {
            if (blockingCanvas != null) blockingCanvas.Visibility = Visibility.Visible;
            topBodyPos = 0;
            scrollTo();
            this.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Fills each body item with the line at topBodyPos + i, or with an empty string past the
        /// last line. Up is active when above the first line. Down is active while topBodyPos is
        /// below the last full page: with 7 boundaries (6 lines) and 3 items, that is while
        /// topBodyPos &lt; 3.
        /// </summary>
        private void scrollTo()
        {
            try
            {
                for (int i = 0; i < myBodyList.Count; i++)
                {
                    string _slice = "";
                    int _topBdyPos = topBodyPos + i;
                    if (_topBdyPos < sliceList.Count - 1)
                    {
                        _slice = bodyValue.Substring(sliceList[_topBdyPos], sliceList[_topBdyPos + 1] - sliceList[_topBdyPos]);
                    }
                    myBodyList[i].setMultilineText(_slice, null);
                }
                myBtnUp._active = topBodyPos > 0;
                myBtnDown._active = topBodyPos < sliceList.Count - myBodyList.Count - 1;
            }
            catch (System.Exception ex)
            {
                CLog.logError(this.GetType().FullName, ex);
            }
        }

        private void callListUp()
        {
            try
            {
                topBodyPos -= myBodyList.Count;
                if (topBodyPos < 0) topBodyPos = 0;
                scrollTo();
            }
            catch (System.Exception ex)
            {
                CLog.logError(this.GetType().FullName, ex);
            }
        }

        /// <summary>
        /// Moves down one page, limited so that the last page is full. For example, with 6 lines
        /// and 4 items, moving down from 0 stops at 2. The second clamp keeps 0 when there are
        /// fewer lines than items.
        /// </summary>
        private void callListDown()
        {
            try
            {
                topBodyPos += myBodyList.Count;
                if (topBodyPos > sliceList.Count - myBodyList.Count - 1) topBodyPos = sliceList.Count - myBodyList.Count - 1;
                if (topBodyPos < 0) topBodyPos = 0;
                scrollTo();
            }
            catch (System.Exception ex)
            {
                CLog.logError(this.GetType().FullName, ex);
            }
        }

        /// <summary>
        /// Builds all visuals once: a full-window transparent root holding a baseCanvas of the
        /// designed size, with the icon, buttons, header and body items. The root starts hidden.
        /// </summary>
        public void run()
        {
            try
            {
                this.Width = CQuadEnvironment._item.mainCanvas.Width;
                this.Height = CQuadEnvironment._item.mainCanvas.Height;
                this.SetValue(Canvas.TopProperty, 0.0);
                this.SetValue(Canvas.LeftProperty, 0.0);
                this.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

                baseCanvas = new Canvas();
                baseCanvas.Width = myWidth;
                baseCanvas.Height = myHeight;
                baseCanvas.SetValue(Canvas.TopProperty, 0.0);
                baseCanvas.SetValue(Canvas.LeftProperty, 0.0);

                if (myBgIcon != null) bgIcon = CIconVector.create(myBgIcon, myWidth, myHeight, baseCanvas);
                myBtnOk = CButton.create(myBtnOkData, baseCanvas, callClose);
                myBtnUp = CButton.create(myBtnUpData, baseCanvas, callListUp);
                myBtnDown = CButton.create(myBtnDownData, baseCanvas, callListDown);
                myHeader = CText.create(myHeaderData, baseCanvas);
                foreach (CTextData _bd in myBodyListData)
                {
                    myBodyList.Add(CText.create(_bd, baseCanvas));

                }

                this.Visibility = Visibility.Hidden;
                this.Children.Add(baseCanvas);
            }
            catch (Exception ex)
            {
                CLog.logError(this.GetType().FullName, ex);
            }
        }

        public void abort()
        {
            callClose();
        }

        /// <summary>
        /// Clearing the key stops Localize from measuring again and showing a closed popup.
        /// </summary>
        private void callClose()
        {
            this.Visibility = Visibility.Collapsed;
            if (blockingCanvas != null) blockingCanvas.Visibility = Visibility.Collapsed;
            l10nKeyBody = null;
        }

        /// <summary>
        /// Runs only while a message is open. It measures the text again in the new language and
        /// ends by showing the first page again.
        /// </summary>
        public void Localize()
        {
            if(IsInitialized && !string.IsNullOrEmpty(l10nKeyBody))
            {
                CalculateText(l10nKeyBody);
            }
        }
    }
}
