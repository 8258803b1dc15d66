namespace WpfApp
{
    public partial class Photoshop
    {
    }
}
