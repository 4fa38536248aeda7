using Android.App;
using Android.OS;
using Android.Support.V7.Widget;
using Android.Views;

namespace GalleNix.Droid
{
    /// <summary>
    /// The contact list of activity_chat (crvview). ChatActivity reads adapter and recyclerView right after
    /// SetContentView, so both are made in OnCreateView.
    /// </summary>
    public class ContactsRecyclerViewFragment : Fragment
    {
        public ContactsCustomAdapter adapter;
        public RecyclerView recyclerView;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            recyclerView = new RecyclerView(Activity);
            recyclerView.SetLayoutManager(new LinearLayoutManager(Activity));
            adapter = new ContactsCustomAdapter(Activity);
            recyclerView.SetAdapter(adapter);
            return recyclerView;
        }
    }
}
