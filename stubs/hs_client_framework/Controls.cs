// Stand-in for the host program's framework: its design data and the controls built from it,
// the on-screen keyboard and the message box. Plain WPF controls placed on the canvases.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using Selsatia.Common.L10N;

namespace hs_client_framework
{
    /// <summary>
    /// Position, size and text or icon of a design element. Reads the attributes of the current
    /// element and nothing past it.
    /// </summary>
    public class CButtonData
    {
        public int myLeft;
        public int myTop;
        public int myWidth;
        public int myHeight;
        public string myText;
        public string myIcon;

        public CButtonData(XmlReader _xml)
        {
            myLeft = int.Parse(_xml.GetAttribute("x"));
            myTop = int.Parse(_xml.GetAttribute("y"));
            myWidth = int.Parse(_xml.GetAttribute("width"));
            myHeight = int.Parse(_xml.GetAttribute("height"));
            myText = _xml.GetAttribute("text") ?? "";
            myIcon = _xml.GetAttribute("ico") ?? "";
        }

        internal void place(FrameworkElement _element, Canvas _canvas)
        {
            _element.Width = myWidth;
            _element.Height = myHeight;
            Canvas.SetLeft(_element, myLeft);
            Canvas.SetTop(_element, myTop);
            _canvas.Children.Add(_element);
        }
    }

    public class CTextData : CButtonData
    {
        public CTextData(XmlReader _xml) : base(_xml)
        {
        }
    }

    public class CButton
    {
        public delegate void DelegateOnClick();

        private CButtonData myData;
        private Button myButton;

        public CButton(CButtonData _data)
        {
            myData = _data;
        }

        public static CButton create(CButtonData _data, Canvas _canvas, DelegateOnClick _onClick)
        {
            CButton _button = new CButton(_data);
            _button.run(_canvas, _onClick);
            return _button;
        }

        public void run(Canvas _canvas, DelegateOnClick _onClick)
        {
            myButton = new Button();
            myButton.Content = myData.myText != "" ? CTranslate.translate(myData.myText) : myData.myIcon;
            myButton.Click += (_sender, _e) => _onClick();
            myData.place(myButton, _canvas);
        }

        public void clear()
        {
            ((Canvas)myButton.Parent).Children.Remove(myButton);
        }

        public bool _active
        {
            set { myButton.IsEnabled = value; }
        }
    }

    public class CText
    {
        private TextBlock myBlock;

        public static CText create(CTextData _data, Canvas _canvas)
        {
            CText _text = new CText();
            _text.myBlock = new TextBlock();
            _text._text = _data.myText;
            _data.place(_text.myBlock, _canvas);
            return _text;
        }

        public string _text
        {
            set { myBlock.Text = CTranslate.translate(value); }
        }

        /// <summary>
        /// Shows the text and hands the callback the part of it that fits on one line of the
        /// field: broken after a word and the spaces behind it, or ending with a "\r\n" that comes
        /// first. A word wider than the field is broken inside.
        /// </summary>
        public void setMultilineText(string _value, Action<string> _onSliced)
        {
            myBlock.Text = _value;
            if (_onSliced == null) return;

            int _break = _value.IndexOf("\r\n");
            string _line = _break >= 0 ? _value.Substring(0, _break) : _value;
            int _fit = _line.Length;
            while (_fit > 1 && measure(_line.Substring(0, _fit)) > myBlock.Width) _fit--;
            if (_fit == _line.Length)
            {
                _onSliced(_break >= 0 ? _value.Substring(0, _break + 2) : _value);
                return;
            }
            int _space = _line.LastIndexOf(' ', _fit);
            if (_space > 0) _fit = _space;
            while (_fit < _line.Length && _line[_fit] == ' ') _fit++;
            _onSliced(_line.Substring(0, _fit));
        }

        private double measure(string _value)
        {
            return new FormattedText(_value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(myBlock.FontFamily, myBlock.FontStyle, myBlock.FontWeight, myBlock.FontStretch),
                myBlock.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(myBlock).PixelsPerDip).Width;
        }
    }

    /// <summary>
    /// The vector art is missing: a blank placeholder of the icon's size.
    /// </summary>
    public class CIconVector : Canvas
    {
        public static CIconVector create(string _name, int _width, int _height, Canvas _canvas)
        {
            CIconVector _icon = new CIconVector();
            _icon.Width = _width;
            _icon.Height = _height;
            _icon.Background = Brushes.White;
            _canvas.Children.Add(_icon);
            return _icon;
        }
    }

    public class CListeDataItem
    {
        public string myText1;
        public string myText2;
        public string myIcon;
    }

    /// <summary>
    /// A list on the quad's display: a row per item, with a delete button made from the data that
    /// show is given.
    /// </summary>
    public class CQuadListe
    {
        private Canvas myList;
        private CButtonData myDeleteData;

        public void show(Canvas _display, bool _scroll, CButtonData _deleteData, bool _header, bool _delete)
        {
            myDeleteData = _deleteData;
            myList = new Canvas();
            myList.Width = _display.Width;
            myList.Height = _display.Height;
            _display.Children.Add(myList);
        }

        public void setDataList(List<CListeDataItem> _items, int _topLine, Action<int, int> _onClick, Action<int, int> _onDelete, bool _keepTop)
        {
            myList.Children.Clear();
            int _rowHeight = myDeleteData.myHeight + 2 * myDeleteData.myTop;
            for (int i = 0; i < _items.Count; i++)
            {
                int _line = i;
                Canvas _row = new Canvas();
                Canvas.SetTop(_row, i * _rowHeight);
                myList.Children.Add(_row);

                CIconVector _icon = CIconVector.create(_items[i].myIcon, myDeleteData.myHeight, myDeleteData.myHeight, _row);
                Canvas.SetTop(_icon, myDeleteData.myTop);
                Button _text = new Button();
                _text.Content = _items[i].myText1 + " " + _items[i].myText2;
                _text.Click += (_sender, _e) => _onClick(_topLine, _line);
                _text.Width = myDeleteData.myLeft - myDeleteData.myHeight - 2 * myDeleteData.myTop;
                _text.Height = myDeleteData.myHeight;
                Canvas.SetLeft(_text, myDeleteData.myHeight + myDeleteData.myTop);
                Canvas.SetTop(_text, myDeleteData.myTop);
                _row.Children.Add(_text);
                CButton.create(myDeleteData, _row, () => _onDelete(_topLine, _line));
            }
        }

        public void clear(Canvas _display)
        {
            _display.Children.Remove(myList);
        }
    }

    /// <summary>
    /// The host's on-screen keyboard. This stand-in only gives the target keyboard focus, so that
    /// a real keyboard types into it.
    /// </summary>
    public class CTastatur
    {
        public static CTastatur _item = new CTastatur();

        public void show(UIElement _target)
        {
            // The target is shown right after this call, and only a shown element takes focus.
            _target.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => _target.MoveFocus(new TraversalRequest(FocusNavigationDirection.First))));
        }

        public void hide()
        {
            Keyboard.ClearFocus();
        }
    }

    /// <summary>
    /// The host's message box, which no one shows here.
    /// </summary>
    public class CMessageBox
    {
        public static CMessageBox _item = new CMessageBox();

        public void hide()
        {
        }
    }
}
