/* Rows every GalneZo database starts with. DatabaseRevision equals DataStore.HighestDataStoreRevision. */
INSERT INTO ShardConfiguration (ConfigurationName, ConfigurationValue) VALUES ('DatabaseRevision', '37');
