user_pref("javascript.enabled", false);
user_pref("media.peerconnection.enabled", false);
