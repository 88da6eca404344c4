/*
 * Holds the login values a client sends: the MAC address, the QC user, the username and password,
 * and two flags. It writes them as attributes of one "login" XML element. A small UDP holder class
 * pairs a client with an endpoint.
 */
using System;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.Windows.Threading;
using hs_client_framework;

namespace hs_client_quad_vWS
{
    public class TKSLoginData
    {
        private string myMAC = "";
        public string MAC {
            get { return myMAC; }
            set { myMAC = value; }
        }
        private string myQCUser = "";
        public string QCUser
        {
            get { return myQCUser;}
            set { myQCUser = value; }
        }
        private string myUsername = "";
        public string Username
        {
            get { return myUsername; }
            set { myUsername = value; }
        }
        private string myPassword = "";
        public string Password
        {
            get { return myPassword; }
            set { myPassword = value; }
        }
        public bool CanBringToFront = true;
        public bool SendMute = true;
        /// <summary>
        /// Both of the first two constructors get the MAC from NetUtils. The third takes the MAC as
        /// given.
        /// </summary>
        public TKSLoginData(string _qcuser)
        {
            myMAC = NetUtils.RequestMACAddress();
            myQCUser = _qcuser;
            myUsername = "";
            myPassword = "";
        }
        public TKSLoginData(string _qcuser, string _user, string _password)
        {
            myMAC = NetUtils.RequestMACAddress();
            myQCUser = _qcuser;
            myUsername = _user;
            myPassword = _password;
        }
        public TKSLoginData(string _mac, string _qcuser, string _user, string _password)
        {
            myMAC = _mac;
            myQCUser = _qcuser;
            myUsername = _user;
            myPassword = _password;
        }
        /// <summary>
        /// The two flags are written with bool.ToString, which gives "True" or "False". Write
        /// errors are logged and not thrown, so the caller may get a partly written element.
        /// </summary>
        public void WriteToXML(XmlWriter _xml)
        {
            try
            {
                _xml.WriteStartElement("login");
                _xml.WriteAttributeString("mac", myMAC);
                _xml.WriteAttributeString("qcuser", myQCUser);
                _xml.WriteAttributeString("username", myUsername);
                _xml.WriteAttributeString("password", myPassword);
                _xml.WriteAttributeString("is_mainstation", CanBringToFront.ToString());
                _xml.WriteAttributeString("send_mute", SendMute.ToString());
                _xml.WriteEndElement();  
            }
            catch (System.Exception ex)
            {
                CLog.logError(0, "TKS-C",ex);
            }
        }
        /// <summary>
        /// Copies all six values from _data. A null _data throws here, because no check is made.
        /// </summary>
        public void Assign(TKSLoginData _data)
        {
            myMAC = _data.MAC;
            myQCUser = _data.QCUser;
            myUsername = _data.Username;
            myPassword = _data.Password;
            CanBringToFront = _data.CanBringToFront;
            SendMute = _data.SendMute;
        }
    }
    
    /// <summary>
    /// Groups a UdpClient and an IPEndPoint in one object so both can be passed together. It has no
    /// logic.
    /// </summary>
    public class UdpState
    {
        public UdpClient udp;
        public IPEndPoint endP;
        public UdpState() { }
    }
}
