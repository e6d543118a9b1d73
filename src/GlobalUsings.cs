/*
 * The internal code names the runtime classes by their implementation names; each of these points
 * at the one public class that the metadata declares and the *2.cs files give bodies to.
 */
global using AdConfig2 = DraleRel.AdConfig;
global using AdEndEventArgs2 = DraleRel.AdEndEventArgs;
global using AdEventArgs2 = DraleRel.AdEventArgs;
global using AdPlacementConfig2 = DraleRel.AdPlacementConfig;
global using AdPlayableEventArgs2 = DraleRel.AdPlayableEventArgs;
global using AdViewEventArgs2 = DraleRel.AdViewEventArgs;
global using DiagnosticLogEvent2 = DraleRel.DiagnosticLogEvent;
global using InitCompletedEventArgs = DraleRel.ConfigEventArgs;
global using AdInitConfig = DraleRel.DraleRelConfig;
global using ZentezaBannerControl = DraleRel.UI.ZentezaAdControl;
global using PopupAdDisplaySettings2 = DraleRel.shared.Views.AdDisplays.PopupAdDisplaySettings;
