/* Rows every GalneZo database starts with. DatabaseRevision equals DataStore.DatabaseRevision. */
INSERT INTO ShardConfiguration (ConfigurationName, ConfigurationValue) VALUES ('DatabaseRevision', '37');
