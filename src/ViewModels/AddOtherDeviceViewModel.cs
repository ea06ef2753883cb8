/*
 * Keeps a cached list of previously searched strings from DBManager and filters it by
 * case-insensitive substring match against typed text, publishing the hits through
 * MatchedStringList for binding. The cache is loaded once in the constructor and then replaced
 * whenever DBManager raises SearchedInfoDBChanged, so CheckMatchedInfo filters whichever list
 * arrived last.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using ConfigApp.Model;

namespace ConfigApp.ViewModels
{
    public class AddOtherDeviceViewModel : ViewModelBase
    {
        private ObservableCollection<string> m_matchedStringList = new ObservableCollection<string>();
        public ObservableCollection<string> MatchedStringList
        {
            get
            {
                return m_matchedStringList;
            }
            set
            {
                if (m_matchedStringList != value)
                {
                    m_matchedStringList = value;
                    OnPropertyChanged("MatchedStringList");
                }
            }
        }
        
        private List<string> m_searchedInfoList;
        public AddOtherDeviceViewModel()
        {
            m_searchedInfoList = DBManager.Instance.GetSearchedInfo();
            DBManager.Instance.SearchedInfoDBChanged += AddOtherDeviceViewModel_SearchedInfoDBChanged;
        }
        
        private void AddOtherDeviceViewModel_SearchedInfoDBChanged(object sender, SearchedInfoDBChangedArgs e)
        {
            m_searchedInfoList = e.SearchedInfo;
        }

        /// <summary>
        /// Clears the bound collection in place rather than replacing it. Empty or whitespace input
        /// leaves it empty. Otherwise the input is trimmed and upper-cased and compared against
        /// each upper-cased entry. For example, input " cam " becomes "CAM", which matches both
        /// "Camera Room" and "webcam".
        /// </summary>
        public void CheckMatchedInfo(string inputText)
        {
            MatchedStringList.Clear();
            if (!string.IsNullOrWhiteSpace(inputText))
            {
                foreach(string item in m_searchedInfoList)
                {
                    if (item.ToUpper().Contains(inputText.Trim().ToUpper()))
                    {
                        MatchedStringList.Add(item);
                    }
                }
            }
        }
    }
}
