/// <summary>
/// States of the updater form; tests wait out Installing and Updating until the form reaches Ready
/// or Failed.
/// </summary>
internal enum UpdateState
{
    Ready,
    Failed,
    Installing,
    Updating
}
