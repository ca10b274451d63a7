-- Reports of station 40700 for the report test, dated from the time they are loaded.
INSERT INTO tblReports (WMOCode, ReportDateTime, MSGType, Report, SendingToSwitch) VALUES
    ('40700', localtimestamp - interval '2 hours', 'SYNOP', 'AAXX 10061 40700', false),
    ('40700', localtimestamp - interval '3 hours', 'METAR', 'METAR OIII 100300Z', false),
    ('40700', localtimestamp - interval '3 days', 'SYNOP', 'AAXX 07061 40700', false),
    ('40700', localtimestamp - interval '1 hour', 'SYNOP', 'AAXX 10071 40700', true);
