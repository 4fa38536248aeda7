using GalaSoft.MvvmLight;

namespace Common.ViewModel
{
    /// <summary>
    /// What the sign-up, sign-in and reset screens hand on to each other; one shared instance.
    /// </summary>
    public class LoginViewModel : ViewModelBase
    {
        private bool _workingOnIt;
        private string _myEmail;
        private string _myName;
        private string _myTempCode;

        public bool WorkingOnIt
        {
            get { return _workingOnIt; }
            set { Set(ref _workingOnIt, value); }
        }

        public string MyEmail
        {
            get { return _myEmail; }
            set { Set(ref _myEmail, value); }
        }

        public string MyName
        {
            get { return _myName; }
            set { Set(ref _myName, value); }
        }

        /// <summary>
        /// The mailed reset code, after a reset the new password.
        /// </summary>
        public string MyTempCode
        {
            get { return _myTempCode; }
            set { Set(ref _myTempCode, value); }
        }

        public void Clear()
        {
            WorkingOnIt = false;
            MyEmail = null;
            MyName = null;
            MyTempCode = null;
        }
    }
}
