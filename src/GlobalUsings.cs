/*
 * The internal code names some runtime classes by their implementation names; each of these
 * points at the one public class that the metadata declares.
 */
global using InitCompletedEventArgs = DraleRel.ConfigEventArgs;
global using AdInitConfig = DraleRel.DraleRelConfig;
global using ZentezaBannerControl = DraleRel.UI.ZentezaAdControl;
