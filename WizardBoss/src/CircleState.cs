namespace WizardBoss;

// The states of the circle.
internal enum CircleState { Dark, Kindling, Lit, Shatter, Broken }
