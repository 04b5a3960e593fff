/*
 * Holds four receiving network settings (address, mask, gateway and port) as properties that
 * notify subscribers through PropertyChanged whenever one of them gets a new value. Each setter
 * compares the incoming value with its backing field, stores it only if it differs, and then
 * raises the event with that property's name.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BelviLin.Communications
{
    public class DynamicVariables : INotifyPropertyChanged
    {
        private string _receivingAddress = string.Empty;
        public string ReceivingAddress
        {
            get => _receivingAddress;
            set
            {
                // String equality here compares by value, so assigning the same text raises no
                // event and listeners see no redundant update.
                if (_receivingAddress == value)
                    return;
                _receivingAddress = value;
                RaisePropertyChanged(nameof(ReceivingAddress));
            }
        }

        private string _receivingMask = string.Empty;
        public string ReceivingMask
        {
            get => _receivingMask;
            set
            {
                if (_receivingMask == value)
                    return;
                _receivingMask = value;
                RaisePropertyChanged(nameof(ReceivingMask));
            }
        }

        private string _receivingGateway = string.Empty;
        public string ReceivingGateway
        {
            get => _receivingGateway;
            set
            {
                if (_receivingGateway == value)
                    return;
                _receivingGateway = value;
                RaisePropertyChanged(nameof(ReceivingGateway));
            }
        }

        /// <summary>
        /// Starts at 0 until assigned.
        /// </summary>
        private int _receivingPort;
        public int ReceivingPort
        {
            get => _receivingPort;
            set
            {
                if (_receivingPort == value)
                    return;
                _receivingPort = value;
                RaisePropertyChanged(nameof(ReceivingPort));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propName)
        {
            // The null-conditional call makes raising harmless when nothing has subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }        
    }    
}
