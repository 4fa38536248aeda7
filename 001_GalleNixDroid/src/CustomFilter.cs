/*
 * Filters the chat contacts shown by ContactsCustomAdapter by a case-insensitive substring of the
 * contact name. PerformFiltering builds the matching list and wraps each contact with
 * ToJavaObject, because FilterResults carries Java objects. PublishResults unwraps them into a new
 * collection for the adapter, or hands back Vm.Contacts itself when the text is empty. It then
 * refreshes the list and raises FilterResetted after a reset.
 */
using System;

using Android.Widget;

using Java.Lang;

using Common.Models;
using Common.Services;
using Common.ViewModel;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GalleNix.Droid
{
    public class CustomFilter : Filter
    {
        private readonly ContactsCustomAdapter _parentAdapter;
        public event Action FilterResetted;

        public ChatViewModel Vm { get { return App.Locator.Chat; } }

        public CustomFilter(ContactsCustomAdapter parentAdapter)
        {
            _parentAdapter = parentAdapter;
        }
        protected override FilterResults PerformFiltering(ICharSequence constraint)
        {
            var results = new FilterResults();

            var filtered = new List<ContactListItem>();

            // Empty text returns every contact, matching the reset case handled in PublishResults.
            if (constraint.Length() == 0)
            {
                results.Values = Vm.Contacts.Select(c => c.ToJavaObject()).ToArray();
                results.Count = Vm.Contacts.Count;
                return results;
            }

            string searchStr = constraint.ToString().ToLower();

            foreach (var cont in Vm.Contacts)
            {
                // A null name is treated as empty, so it matches no non-empty search.
                if ((cont.Name ?? string.Empty).ToLower().Contains(searchStr))
                    filtered.Add(cont);
            }

            results.Values = filtered.Select(c => c.ToJavaObject()).ToArray();
            results.Count = filtered.Count;

            return results;
        }
        protected override void PublishResults(ICharSequence constraint,FilterResults results)
        {
            _parentAdapter.FilterTurnedOn = !string.IsNullOrEmpty(constraint.ToString());

            if (_parentAdapter.FilterTurnedOn)
            {
                // ToNetObject disposes each wrapper as it unwraps it, so a given FilterResults
                // value can be published only once.
                var newList = new ObservableCollection<ContactListItem>(((Java.Lang.Object[])results.Values).Select(c => c.ToNetObject<ContactListItem>()));
                _parentAdapter.FilteredContacts = newList;
            }
            else 
            {
                // The adapter gets the view model's own collection here, not a copy.
                _parentAdapter.FilteredContacts = Vm.Contacts;
            }

            _parentAdapter.NotifyDataSetChanged();

            if (string.IsNullOrEmpty(constraint.ToString()) && FilterResetted != null)
            {
                FilterResetted();
            }

        }
    }
}
