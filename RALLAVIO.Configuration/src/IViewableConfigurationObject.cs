/*
 * Lets a configuration object supply a view, with a flag selecting whether that view is editable.
 */
namespace RALLAVIO.Configuration
{
    public interface IViewableConfigurationObject
    {
        IConfigurationView GetView(bool bEditable);
    }
}
