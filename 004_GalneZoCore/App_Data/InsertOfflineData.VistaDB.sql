/* Offline (VistaDB) only: the single organization 0 the offline pages work in, with its location, user and provider. */
INSERT INTO Organization (OrganizationID, Alias, Name) VALUES (0, 'Offline', 'Offline');
INSERT INTO Location (LocationID, OrganizationID, Alias, Name, Timezone) VALUES (0, 0, 'Offline', 'Offline', 'UTC');
INSERT INTO OnlineUser (OnlineUserID, OrganizationID, Email, FirstName, LastName, Username) VALUES (0, 0, '', '', '', 'Offline');
INSERT INTO Provider (ProviderID, OrganizationID, FirstName, MiddleName, LastName, Title, ShortName, IsHidden) VALUES (0, 0, '', '', '', '', '', 0);
