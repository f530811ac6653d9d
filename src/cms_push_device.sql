-- The table behind PushDeviceFields, from its field descriptions.
CREATE TABLE IF NOT EXISTS `cms_push_device` (
  `id` INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `endpoint` VARCHAR(400) NULL,
  `p256dh` VARCHAR(128) NULL,
  `auth` VARCHAR(128) NULL,
  `fk_session` INT UNSIGNED NULL,
  `fk_account` INT UNSIGNED NULL,
  `error` INT UNSIGNED NULL,
  `date_modified` DATETIME NULL,
  UNIQUE INDEX `ix_endpoint` (`endpoint`),
  INDEX `ix_session` (`fk_session`),
  INDEX `ix_account` (`fk_account`),
  INDEX `ix_error` (`error`),
  INDEX `ix_date_modified` (`date_modified`)
);
