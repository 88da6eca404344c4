// Example host: does the host program's part for one quad CQuadVWS. Keys: F2 config mode,
// F3 language, F4 clear / show, Escape abort, F5 to F9 and F11 broadcast START, EXIT, SHOW, HIDE,
// TEST and CLICK.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Selsatia.Common.L10N;
using hs_client_framework;
using hs_client_quad_vWS;

namespace hs_client_quad_vWS_example
{
    internal static class CExampleHost
    {
        /// <summary>
        /// The single quad instance that this host sets up, passes keys to and registers with the
        /// environment.
        /// </summary>
        private static CQuadVWS myQuad = new CQuadVWS();
        private static bool myConfigState = false;
        private static bool myShown = true;
        /// <summary>
        /// Keys that are not listed here and not handled by a case below are ignored. Each listed
        /// key sends its name as the value, so F7 sends ("1-6", "SHOW").
        /// </summary>
        private static Dictionary<Key, string> myBroadcasts = new Dictionary<Key, string>
        {
            { Key.F5, "START" }, { Key.F6, "EXIT" }, { Key.F7, "SHOW" }, { Key.F8, "HIDE" }, { Key.F9, "TEST" }, { Key.F11, "CLICK" }
        };

        [STAThread]
        private static void Main()
        {
            string _dir = AppDomain.CurrentDomain.BaseDirectory;
            Application _app = new Application();
            Canvas _main = new Canvas();
            _main.Width = 1024;
            _main.Height = 768;
            Canvas _frame = new Canvas();
            // 112 and 84 centre the 800 by 600 display in the 1024 by 768 main canvas: (1024 -
            // 800) / 2 = 112 and (768 - 600) / 2 = 84.
            Canvas.SetLeft(_frame, 112);
            Canvas.SetTop(_frame, 84);
            Canvas _display = new Canvas();
            _display.Width = 800;
            _display.Height = 600;
            _display.Background = Brushes.LightGray;
            _frame.Children.Add(_display);
            _main.Children.Add(_frame);
            Window _window = new Window();
            _window.Title = "hs_client_quad_vWS example";
            _window.Content = _main;
            _window.SizeToContent = SizeToContent.WidthAndHeight;

            CQuadEnvironment._item.mainCanvas = _main;
            CQuadEnvironment._item.mainWindow = _window;
            CQuadEnvironment._item.currentUser = Environment.UserName;
            // Registering the quad with its frame lets sendBroadcast reach it and lets
            // onTopAndClearPopups set that frame's z-index.
            CQuadEnvironment._item.quads[myQuad] = _frame;
            CTranslate.load(Path.Combine(_dir, "texts.xml"));

            // Runs once the window is loaded. It stores the DPI scale, feeds the quad its id,
            // design, project and user data, and only then calls run with the display canvas and
            // show.
            _window.Loaded += (_sender, _e) =>
            {
                CQuadEnvironment._item.scaleWidth = VisualTreeHelper.GetDpi(_window).DpiScaleX;
                CQuadEnvironment._item.scaleHeight = VisualTreeHelper.GetDpi(_window).DpiScaleY;
                myQuad.init(1, "vWS");
                myQuad.onDesignData(File.ReadAllBytes(Path.Combine(_dir, "design.xml")));
                myQuad.onProjectData(File.ReadAllBytes(Path.Combine(_dir, "project.xml")));
                // In the shown environment this gives null when no userdef file exists for this id
                // and the current user, as on a first start.
                myQuad.onUserDefData(CQuadEnvironment._item.downloadUserDef(1));
                myQuad.run(_display);
                myQuad.show(0);
            };
            _window.KeyDown += onKeyDown;
            // Closing the window halts the plug-in before the application ends.
            _window.Closed += (_sender, _e) => myQuad.onHaltPlugin();
            _app.Run(_window);
        }

        private static void onKeyDown(object _sender, KeyEventArgs _e)
        {
            switch (_e.Key)
            {
                case Key.F2:
                    // The flag mirrors the state last sent to the quad, so each F2 press flips it.
                    myConfigState = !myConfigState;
                    myQuad.onSetConfigState(myConfigState);
                    break;
                case Key.F3:
                    // Steps to the next language and wraps around. With languages de and en, going
                    // from en gives index (1 + 1) % 2 = 0, so de. A language missing from the list
                    // gives IndexOf -1, which leads to index 0.
                    CTranslate.language = CTranslate.languages[(CTranslate.languages.IndexOf(CTranslate.language) + 1) % CTranslate.languages.Count];
                    // Only direct children of the main canvas are reached, such as popups that add
                    // themselves there. The quad is then told separately.
                    foreach (ILocalizable _item in CQuadEnvironment._item.mainCanvas.Children.OfType<ILocalizable>())
                    {
                        _item.Localize();
                    }
                    myQuad.OnCultureChanged(new CultureEventArgs());
                    break;
                case Key.F4:
                    // myShown starts true because Loaded already called show(0), so F4 alternates
                    // clear and show(0).
                    if (myShown) myQuad.clear();
                    else myQuad.show(0);
                    myShown = !myShown;
                    break;
                case Key.Escape:
                    myQuad.onAbortAction();
                    break;
                default:
                    if (myBroadcasts.ContainsKey(_e.Key)) CQuadEnvironment._item.sendBroadcast("1-6", myBroadcasts[_e.Key]);
                    break;
            }
        }
    }
}
