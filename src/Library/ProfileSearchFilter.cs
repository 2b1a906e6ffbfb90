/*
 * Holds an immutable pairing of a ProfileSearchFields value and a string, both set in the
 * constructor.
 */
namespace PriraTor.Connectors.WorkSite.Library
{
  internal class ProfileSearchFilter
  {
    public ProfileSearchFilter(ProfileSearchFields field, string value)
    {
      Field = field;
      Value = value;
    }

    public ProfileSearchFields Field { get; }
    public string Value { get; }
  }
}
