namespace ZENRIVAN.ResourceSystem.ResourceProviders.ManifestResourceProvider
{
  /// <summary>
  /// Two references are equal when both the request key and the referrer match; the referrer is
  /// compared by reference. There is no matching GetHashCode override.
  /// </summary>
  public class ReferenceInfo
  {
    #region Public properties

    public IReferrer Referrer { get; private set; }
    public string RequestKey { get; private set; }

    #endregion



    #region .ctor

    public ReferenceInfo(IReferrer referrer, string requestKey)
    {
      Referrer = referrer;
      RequestKey = requestKey;
    }

    #endregion



    public override bool Equals(object obj)
    {
      ReferenceInfo referenceInfo = obj as ReferenceInfo;
      if (referenceInfo == null)
        return false;

      return RequestKey == referenceInfo.RequestKey && Referrer == referenceInfo.Referrer;
    }
  }
}
