// Stand-in for the host program's framework: the environment that the host hands to its quads,
// and the quad interfaces that the host calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Selsatia.Common.L10N;

namespace hs_client_framework
{
    public enum ScreenMode
    {
        Window,
        FullScreen
    }

    public interface IQuadContent
    {
        void init(int _id, string _titel);
        void onDesignData(byte[] _data);
        void onProjectData(byte[] _data);
        void onUserDefData(byte[] _data);
        void run(Canvas _display);
        void show(int _pos);
        void clear();
        void onBroadcast(string _msg, string _value);
        void onAbortAction();
        void onSetConfigState(bool _state);
        void onHaltPlugin();
    }

    public interface ILocalizableQuadContent : IQuadContent
    {
        void OnCultureChanged(CultureEventArgs args);
    }

    public class CQuadEnvironment
    {
        public static CQuadEnvironment _item = new CQuadEnvironment();

        public Canvas mainCanvas;
        public Window mainWindow;
        public string currentUser = "";
        public ScreenMode ScreenMode;
        public double scaleWidth = 1.0;
        public double scaleHeight = 1.0;
        // The quads that the host holds, each with the frame canvas of its display.
        public Dictionary<IQuadContent, Canvas> quads = new Dictionary<IQuadContent, Canvas>();

        public void uploadUserDef(int _id, byte[] _data)
        {
            File.WriteAllBytes(userDefFile(_id), _data);
        }

        public byte[] downloadUserDef(int _id)
        {
            return File.Exists(userDefFile(_id)) ? File.ReadAllBytes(userDefFile(_id)) : null;
        }

        private string userDefFile(int _id)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "userdef_" + _id + "_" + currentUser + ".xml");
        }

        public void registerForegroundChange(Action<bool> _onChange)
        {
            mainWindow.Activated += (_sender, _e) => _onChange(true);
            mainWindow.Deactivated += (_sender, _e) => _onChange(false);
        }

        public void sendBroadcast(string _msg, string _value)
        {
            CLog.logInfo("Broadcast", _msg + " " + _value);
            foreach (IQuadContent _quad in quads.Keys)
            {
                _quad.onBroadcast(_msg, _value);
            }
        }

        public void resetMyTouchTimeout()
        {
            CLog.logInfo("CQuadEnvironment", "resetMyTouchTimeout");
        }

        public void onTopAndClearPopups(IQuadContent _quad)
        {
            if (mainWindow.WindowState == WindowState.Minimized) mainWindow.WindowState = WindowState.Normal;
            mainWindow.Activate();
            // Frames stay below the popups on the main canvas; the quad's frame is the top one.
            foreach (KeyValuePair<IQuadContent, Canvas> _pair in quads)
            {
                _pair.Key.onAbortAction();
                Panel.SetZIndex(_pair.Value, _pair.Key == _quad ? 0 : -1);
            }
        }
    }
}
