/*
 * The choices for going back to a previous visual, and the sort orders for visuals.
 */
namespace Lucent.Visualizer;

public enum PreviousVisualMode { LastShown, UpInList }

public enum VisualSort { Name, Family, RecentlyUsed, FavoritesFirst, Newest }
