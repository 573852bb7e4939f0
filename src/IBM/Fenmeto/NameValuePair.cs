/*
 * A mutable pair of strings: name and value are set unchecked, so either may be null, and both can
 * change after construction.
 */
namespace IBM.Fenmeto
{
  internal class NameValuePair
  {
    private string name;

    private string value;

    internal NameValuePair(string name, string value)
    {
      this.name = name;
      this.value = value;
    }

    internal string Name
    {
      get { return this.name; }
      set { this.name = value; }
    }

    internal string Value
    {
      get { return this.value; }
      set { this.value = value; }
    }
  }
}
