namespace SelreTo
{
    public class WaterMarkCollection : System.Collections.ObjectModel.ObservableCollection<string>
    {
    }
}
