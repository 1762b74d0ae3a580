namespace Kiwi.Client.Common.Attributes.Enums
{
    public enum Author
    {
        Vojtech
    }

    public enum RevisionCondition
    {
        NiceToHave
    }

    public enum SafetyKind
    {
        WriteSafe,
        HighlyThreadSafe
    }
}
